using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
namespace CalvoRia
{
	/// <summary> This class extends the standard keyring api by allowing us
	/// access to the store file.
	/// </summary>
	public class KeyStore
	{
		private string keystoreFileName = null;

		private string keystorePassword = null;

		private PgpPublicKeyRingBundle pubCollection;

		private System.DateTime pubModifiedDate;

		private PgpSecretKeyRingBundle secCollection;

		private System.DateTime secModifiedDate;

        public KeyStore(string keystoreFileName, string keystorePassword)
		{
			this.keystoreFileName = keystoreFileName;
			this.keystorePassword = keystorePassword;

			FileInfo storefileInfo = new FileInfo(keystoreFileName);

            // A missing or zero-length file starts an empty store; nothing is written until Save
            // is called.
            if ( ( !storefileInfo.Exists ) || ( storefileInfo.Length == 0 ) )
			{

				try
				{

                    pubCollection = new PgpPublicKeyRingBundle(new ArrayList());
                    secCollection = new PgpSecretKeyRingBundle(new ArrayList());
					// Both timestamps start equal so the two literal packets carry the same time
					// on the first save.
					pubModifiedDate = secModifiedDate = System.DateTime.Now;
				}
                catch (PgpException e)
				{
					throw new System.IO.IOException("unable to initialise: " + e);
				}
			}
			else
			{
				// The store file holds one password-encrypted packet wrapping two literal-data
				// packets, public rings first, then secret rings; the optional ASCII armor is
				// removed by the decoder stream, so Store's binary output and an armored copy both
				// load.
				Stream inStr = PgpUtilities.GetDecoderStream(new FileStream(keystoreFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
				try
				{
					PgpObjectFactory fact = new PgpObjectFactory(inStr);
					// The casts assume the layout Store writes: an encrypted-data list whose first
					// entry is password-based; any other layout throws InvalidCastException.
					PgpEncryptedDataList encData = (PgpEncryptedDataList)fact.NextPgpObject();
					PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)encData[0];
					//
					// note: we don't try alternative passwords if the password
					// is getting overridden by another pgp Exception.
					//
					Stream clear = pbe.GetDataStream(keystorePassword.ToCharArray());

					PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
					PgpLiteralData ld = (PgpLiteralData)pgpFact.NextPgpObject();
					byte[] pubBytes = ReadCollection(ld);
					System.DateTime pubTime = ld.ModificationTime;
					// The second literal packet is taken as the secret rings; the order must match
					// the order WriteCollection is called in Store.
					ld = (PgpLiteralData)pgpFact.NextPgpObject();

					byte[] secBytes = ReadCollection(ld);
					System.DateTime secTime = ld.ModificationTime;

					// Integrity is checked only after both literal packets have been read to the
					// end, because the modification-detection code trails the encrypted data and
					// cannot be verified before the whole stream is consumed.
					if (!pbe.IsIntegrityProtected())
					{
						throw new PgpDataValidationException("no integrity protection found.");
					}

					// A wrong password or a tampered file fails here or earlier in GetDataStream;
					// nothing is assigned to the fields until this check passes.
					if (!pbe.Verify())
					{
						throw new PgpDataValidationException("store failed integrity check.");
					}

                    // Bundles are parsed only after verification, so a store that fails the check
                    // never reaches the in-memory collections.
                    pubCollection = new PgpPublicKeyRingBundle(pubBytes);
                    secCollection = new PgpSecretKeyRingBundle(secBytes);
					pubModifiedDate = pubTime;
					secModifiedDate = secTime;
				}
				finally
				{
					if (inStr != null)
					{
						inStr.Close();
					}
				}
			}
		}

		public virtual void GenerateKeyPair(int keySize, System.String userId, String password)
		{

			// Create the keys for the keypair
            IAsymmetricCipherKeyPairGenerator kpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator("RSA");
            // Public exponent 0x10001 is 65537; the last argument, 25, is the prime-test certainty
            // for the generated RSA primes.
            kpg.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), new Org.BouncyCastle.Security.SecureRandom(), keySize, 25));
            AsymmetricCipherKeyPair rsaKeyPair = kpg.GenerateKeyPair();

			// The private key is protected with CAST5 under the given password, which is separate
			// from the store password used for the file as a whole.
			PgpSecretKey secretKey = new PgpSecretKey(
			   PgpSignature.DefaultCertification,
			   PublicKeyAlgorithmTag.RsaGeneral,
			   rsaKeyPair.Public, 
			   rsaKeyPair.Private, 
			   DateTime.UtcNow,
			   userId,
			   SymmetricKeyAlgorithmTag.Cast5,
			   password.ToCharArray(),
			   null,
			   null,
			   new SecureRandom()
			);

			PgpPublicKey publicKey = secretKey.PublicKey;

			// Create a keyring -- and store the keypair inside.
			pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, new PgpPublicKeyRing(publicKey.GetEncoded()));
			secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, new PgpSecretKeyRing(secretKey.GetEncoded()));

			// Each generated pair is written to disk at once, so a crash after this point does not
			// lose the new key.
			Save();
		}

		public virtual void ExportPublicKey(String fileName, System.String userId, bool asciiArmored)
		{
			// Matching by user ID goes through the bundle's GetKeyRings, so exactly one ring must
			// match or a PgpException is thrown before any file is created.
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);

			System.IO.Stream outputStream = new System.IO.FileStream(fileName,  System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
			System.IO.Stream fileStream = outputStream;

			if (asciiArmored)
			{
				// The armored stream wraps the file stream, and closing it leaves the file open, so
				// the file is closed after it; the armor footer is written on close, after Encode.
				outputStream = new ArmoredOutputStream(outputStream);
			}

			publicKeyRing.Encode(outputStream);

			outputStream.Close();
			fileStream.Close();
		}

        public virtual void ExportPublicKey(String fileName, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);

            System.IO.Stream outputStream = new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            System.IO.Stream fileStream = outputStream;

            if (asciiArmored)
            {
                outputStream = new ArmoredOutputStream(outputStream);
            }

            publicKeyRing.Encode(outputStream);

            outputStream.Close();
            fileStream.Close();
        }

		public virtual void ExportPrivateKey(String fileName, System.String userId, bool asciiArmored)
		{

			// The exported secret ring keeps its keys encrypted under the per-key password given
			// at generation, not the store password.
			PgpSecretKeyRing secretKeyRing = FindSecretKeyRingFromCollection(userId);

			System.IO.Stream outputStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
			System.IO.Stream fileStream = outputStream;

			if (asciiArmored)
			{
				outputStream = new ArmoredOutputStream(outputStream);
			}

			secretKeyRing.Encode(outputStream);

			outputStream.Close();
			fileStream.Close();
		}

        public virtual void ExportPrivateKey(String fileName, long keyId, bool asciiArmored)
        {

            PgpSecretKeyRing secretKeyRing = FindSecretKeyRingFromCollection(keyId);

            System.IO.Stream outputStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            System.IO.Stream fileStream = outputStream;

            if (asciiArmored)
            {
                outputStream = new ArmoredOutputStream(outputStream);
            }

            secretKeyRing.Encode(outputStream);

            outputStream.Close();
            fileStream.Close();
        }

		
		protected virtual String GetKeystoreFileName()
		{
			return keystoreFileName;
		}

		protected virtual String GetKeystorePassword()
		{
			return keystorePassword;
		}

		/// <summary> Checks the key store file to see if we have and entry for the given
		/// user id.
		/// 
		/// </summary>
		/// <param name="userId">the user id of interest.
		/// </param>
		/// <returns> <code>true</code> if the user id is associated with a user
		/// id, <code>false</code> otherwise.
		/// </returns>
		public bool ContainsKey(System.String userId)
		{
			// The public lookup also builds public rings from secret rings, so a user ID held only
			// as a secret key is already found here.
			System.Collections.ICollection publicKeyRings = GetPublicKeyRingFromCollection(userId);
			if (publicKeyRings.Count > 0)
			{
				return true;
			}

			System.Collections.ICollection secretKeyRings = GetSecretKeyRing(userId);

			return secretKeyRings.Count > 0;
		}

		/// <summary> rewrite the keystore file with our current data.
		/// 
		/// </summary>
		/// <exception cref="PgpException">if an exception occurs writing the keystore.
		/// </exception>
		public virtual void Save()
		{
			FileInfo storefileInfo = new FileInfo(keystoreFileName);

			// The backup sits next to the store as "<name>.bak" and is overwritten on every save,
			// so it holds only the state before the last save.
			FileInfo backupFileInfo = new FileInfo(storefileInfo.FullName + ".bak");
			try
			{
				if (storefileInfo.Exists)
				{
					// The copy is made before the store is truncated by FileMode.Create below; if
					// it fails the save is aborted and the old file is left as it was.
					Copy(storefileInfo, backupFileInfo);
				}
			}
			catch (System.Exception e)
			{
				throw new PgpException("exception preserving current store", e);
			}

			try
			{
				Store(new System.IO.FileStream(keystoreFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite), keystorePassword);
			}
			catch (System.Exception e)
			{
				System.Console.Write(e.Message);
				throw new PgpException("exception saving key store", e);
			}
		}

		/// <summary> Writes out the current public and private key collections as a combined key
		/// file using an encrypted form.
		/// 
		/// </summary>
		/// <param name="out">the stream for the resulting key file.
		/// </param>
		/// <param name="password">the password to be used.
		/// </param>
		/// <exception cref="System.IO.IOException">if an exception occurs processing the keystore.
		/// </exception>
		private void  Store(System.IO.Stream @out, System.String password)
		{
			// The second argument asks for an integrity packet, which the constructor demands on
			// load; writing without it would make the store unreadable.
			PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);

			try
			{
				encGen.AddMethod(password.ToCharArray());
				// The 1024-byte buffer makes the encrypted output use partial-length packets, so
				// the total size need not be known in advance.
				Stream encOut = encGen.Open(@out, new byte[1 << 10]);
				WriteCollection(encOut, "pubring.gpg", pubModifiedDate, pubCollection.GetEncoded());
				WriteCollection(encOut, "secring.gpg", secModifiedDate, secCollection.GetEncoded());

				// Closing the encrypted stream writes the integrity packet; it must close before
				// the underlying stream, which the finally block closes.
				encOut.Close();
			}
			catch (PgpException e)
			{
				throw new System.IO.IOException("unable to store data: " + e);
			}
			finally
			{
				@out.Close();
			}
		}

		/// <summary> Add the secret key to our collection of secret keys.
		/// 
		/// </summary>
		/// <param name="secRing">the secret key to add.
		/// </param>
		internal virtual void  AddSecretKeyRing(PgpSecretKeyRing secRing)
		{
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
		}

		private byte[] ReadCollection(PgpLiteralData ld)
		{
			return Streams.ReadAll(ld.GetInputStream());
		}

		private void  WriteCollection(System.IO.Stream cOut, System.String name, System.DateTime date, byte[] encoding)
		{
			PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
			// Format 'b' marks the content as binary so key ring bytes are kept unchanged; the
			// name and date are read back by the constructor as the collection's modification
			// time.
			Stream pOut = lData.Open(cOut, 'b', name, encoding.Length, date);
			pOut.Write(encoding, 0, encoding.Length);
			pOut.Close();
		}

        private PgpPublicKeyRing FindPublicKeyRing(System.String userID)
        {
            System.Collections.ICollection publicKeyRingFromCollection =
                GetPublicKeyRingFromCollection(userID);

            if (publicKeyRingFromCollection.Count == 1)
            {
                IEnumerator e = publicKeyRingFromCollection.GetEnumerator();
                e.MoveNext();
                return (PgpPublicKeyRing)e.Current;
            }
            else if (publicKeyRingFromCollection.Count > 1)
            {
                throw new PgpException("too many matches");
            }

            throw new PgpException("no key found for userID: " + userID);
        }

        private PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            PgpPublicKeyRing pgpPublicKeyRing =
                GetPublicKeyRingFromCollection(keyId);

            if (pgpPublicKeyRing == null)
            {
                throw new PgpException("no key found matching keyID: " + keyId);
            }

            return pgpPublicKeyRing;
        }
		/// <summary> Return a collection of <code>PGPPublicKeyRing</code> objects that match a user Id
		/// for a given keystore file.
		/// 
		/// </summary>
		/// <param name="userID">a string representing the user Id.
		/// </param>
		/// <returns> a collection of key rings.
		/// 
		/// </returns>
		private System.Collections.ICollection GetPublicKeyRingFromCollection(System.String userID)
		{
            try
            {
                IList publicKeyRings = new ArrayList();
                IList keyIdsAdded = new ArrayList();

                System.Collections.IEnumerator iter = pubCollection.GetKeyRings(userID).GetEnumerator();

                while (iter.MoveNext())
                {
                    PgpPublicKeyRing pgpPub = (PgpPublicKeyRing)iter.Current;
                    // Only the master key ID of each public ring is recorded, which is what the
                    // secret-ring check below compares against.
                    keyIdsAdded.Add(pgpPub.GetPublicKey().KeyId);

                    publicKeyRings.Add(pgpPub);
                }

                iter = secCollection.GetKeyRings(userID).GetEnumerator();

                while (iter.MoveNext())
                {
                    PgpSecretKeyRing pgpSec = (PgpSecretKeyRing)iter.Current;

                    //
                    // add the corresponding public key ring if there is one
                    // and the master key isn't already there

                    if (!(keyIdsAdded.Contains(pgpSec.GetSecretKey().KeyId)))
                    {
                        MemoryStream encodedRing = new MemoryStream();

                        IEnumerator it = pgpSec.GetSecretKeys().GetEnumerator();

                        while (it.MoveNext())
                        {
                            PgpSecretKey secretKey = (PgpSecretKey)it.Current;

                            // The public parts of every key in the secret ring, master first and
                            // then subkeys, are joined in ring order to form a public ring the
                            // parser accepts.
                            encodedRing.Write(secretKey.PublicKey.GetEncoded(), 0, secretKey.PublicKey.GetEncoded().Length);
                        }
                        publicKeyRings.Add(new PgpPublicKeyRing(encodedRing.ToArray()));
                    }
                }

                return publicKeyRings;
            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (PgpException e)
            {
                throw new System.InvalidOperationException("unexpected exception: " + e);
            }
		}
		
		/// <summary> Return a public key ring in a key store file that matches a given
		/// key ID.
		/// 
		/// </summary>
		/// <param name="keyID">the key ID (or that of a subordinate key) to match.
		/// </param>
		/// <returns> the public key ring associated with the key ID, null
		/// otherwise.
		/// </returns>
        private PgpPublicKeyRing GetPublicKeyRingFromCollection(long keyID)
        {
            try
            {
                // The public bundle is tried first; the key ID may be a subkey's, in which case
                // the whole ring containing it is returned.
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    return pubCollection.GetPublicKeyRing(keyID);
                }

                if (secCollection.GetSecretKey(keyID) != null)
                {
                    MemoryStream encodedRing = new MemoryStream();

                    IEnumerator it = secCollection.GetSecretKeyRing(keyID).GetSecretKeys().GetEnumerator();

                    while (it.MoveNext())
                    {
                        PgpSecretKey secretKey = (PgpSecretKey)it.Current;

                        encodedRing.Write(secretKey.PublicKey.GetEncoded(), 0, secretKey.PublicKey.GetEncoded().Length);
                    }

                    // A ring rebuilt from secret keys carries only the key packets taken from each
                    // secret key.
                    return new PgpPublicKeyRing(encodedRing.ToArray());
                }
                // Null means neither bundle holds the key ID; FindPublicKeyRing turns this into a
                // PgpException.
                return null;
            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (PgpException e)
            {
                throw new System.InvalidOperationException("unexpected exception: " + e);
            }
        }

		/// <summary> Return a secret key ring from a given userID.
		/// 
		/// </summary>
		/// <param name="userId">a string representing the owner of the key ring.
		/// </param>
		/// <returns> the matching <code>PGPSecretKeyRing</code> object.
		/// 
		/// </returns>
        private PgpSecretKeyRing FindSecretKeyRingFromCollection(String userId)
		{
			System.Collections.ICollection secretKeyRing = GetSecretKeyRing(userId);

            if (secretKeyRing.Count == 1)
            {
                IEnumerator e = secretKeyRing.GetEnumerator();
                e.MoveNext();
                return (PgpSecretKeyRing)e.Current;
            }
            else if (secretKeyRing.Count > 1)
            {
                throw new PgpException("too many matches");
            }

            throw new PgpException("no key found for userID: " + userId);
        }

        private PgpSecretKeyRing FindSecretKeyRingFromCollection(long keyId)
        {
            PgpSecretKeyRing pgpSecretKeyRing = GetSecretKeyRing(keyId);

            if (pgpSecretKeyRing == null)
            {
                throw new PgpException("no key found matching keyID: " + keyId);
            }

            return pgpSecretKeyRing;
        }

		/// <summary> Return a collection of <code>PGPSecretKeyRings</code> given a
		/// user Id for a given keystore file.
		/// 
		/// </summary>
		/// <param name="userID">a string representing the owner of the keyrings to
		/// be matched.
		/// </param>
		/// <returns> a collection of matching <code>PGPSecretKeyRing</code> objects.
		/// 
		/// </returns>
		private System.Collections.ICollection GetSecretKeyRing(System.String userID)
		{
            IList secretKeyRings = new ArrayList();

            IEnumerator iter = secCollection.GetKeyRings(userID).GetEnumerator();

            while (iter.MoveNext())
            {
                PgpSecretKeyRing pgpSec = (PgpSecretKeyRing)iter.Current;

                secretKeyRings.Add(pgpSec);
            }

            return secretKeyRings;

		}

        private PgpSecretKeyRing GetSecretKeyRing(long keyID)
        {
            return secCollection.GetSecretKeyRing(keyID);
        }

		/// <summary> Convenience method to add a subordinate signing key to a keyring
		/// generator.
		/// 
		/// </summary>
		/// <param name="ringGen">the keyring generator to add the subkey to.
		/// </param>
		/// <param name="sigKeyPair">the signing keypair to add.
		/// </param>
		private void  AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)
		{
			PgpSignatureSubpacketGenerator hashedGenerator = new PgpSignatureSubpacketGenerator();
			hashedGenerator.SetKeyFlags(false, PgpKeyFlags.CanSign);

			PgpSignatureGenerator fGen = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
			// The primary-key-binding signature set up here is not added to the ring; only the
			// key-flag subpackets are passed to AddSubKey.
			fGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);

			ringGen.AddSubKey(sigKeyPair, hashedGenerator.Generate(), null);
		}

		/// <summary> Convenience method to add a subordinate encryption key to a keyring
		/// generator.
		/// 
		/// </summary>
		/// <param name="ringGen">the keyring generator to add the subkey to.
		/// </param>
		/// <param name="encKeyPair">the encryption keypair to add.
		/// </param>
		private void  AddEncryptionSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair)
		{
			PgpSignatureSubpacketGenerator hashedGenerator = new PgpSignatureSubpacketGenerator();
			hashedGenerator.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);
			ringGen.AddSubKey(encKeyPair, hashedGenerator.Generate(), null);
		}

		/// <summary> Create the secret key ring from a master key, it's associated flags,
		/// an encryption algorithm tag, a userId and password.
		/// 
		/// </summary>
		/// <param name="masterKeyPair">the key pair containing the master key.
		/// </param>
		/// <param name="keyFlags">the flags for the certification (public) key.
		/// </param>
		/// <param name="encryptionAlgorithm">the tag representing the symmetric encryption algorithm.
		/// </param>
		/// <param name="userID">the userid associated with the keyring.
		/// </param>
		/// <param name="password">the pass phrase to use for encrypting private keys.
		/// 
		/// </param>
		/// <returns> a secret key ring generator.
		/// </returns>
		/// <exception cref="PgpException">if an exception occurs processing the key
		/// generator parameters.
		/// </exception>
		private PgpKeyRingGenerator CreateRing(PgpKeyPair masterKeyPair, int keyFlags, System.String encryptionAlgorithm, System.String userID, System.String password)
		{
			PgpSignatureSubpacketGenerator masterHashedGen = new PgpSignatureSubpacketGenerator();
			// keyFlags is an OR of PgpKeyFlags values for the master key's self-signature.
			masterHashedGen.SetKeyFlags(false, keyFlags);
            // The preference lists are in order of preference, most wanted first, as read by peers
            // choosing an algorithm.
            masterHashedGen.SetPreferredSymmetricAlgorithms(false, new int[] {
                (int)SymmetricKeyAlgorithmTag.Aes256,
                (int)SymmetricKeyAlgorithmTag.Aes192,
                (int)SymmetricKeyAlgorithmTag.Aes128,
				(int)SymmetricKeyAlgorithmTag.Cast5,
                (int)SymmetricKeyAlgorithmTag.TripleDes,
                (int)SymmetricKeyAlgorithmTag.Twofish,
            });
			masterHashedGen.SetPreferredHashAlgorithms(false, new int[]{(int)HashAlgorithmTag.Sha256, (int)HashAlgorithmTag.Sha384, (int)HashAlgorithmTag.Sha512});
			masterHashedGen.SetPreferredCompressionAlgorithms(false, new int[]{ (int) CompressionAlgorithmTag.ZLib, (int) CompressionAlgorithmTag.Zip });
			masterHashedGen.SetPrimaryUserId(false, true);
			
	    	// The check runs after the subpackets are built but before the generator, which needs
	    	// a user ID for the certification.
	    	if (userID == null)
			{
				throw new System.InvalidOperationException("no userID specified.");
			}

            return new PgpKeyRingGenerator(
                PgpSignature.DefaultCertification,
                masterKeyPair,
                userID, SymmetricKeyAlgorithmTag.TripleDes,
                password.ToCharArray(),
                true,
                masterHashedGen.Generate(), null, new SecureRandom());
		}


		/// <summary> This method is not ideal in that we could leave our new keystore in
		/// an inconsistent state if things go wrong.
		/// 
		/// </summary>
		/// <param name="from">the file to copy from.
		/// </param>
		/// <param name="to">the file to copy to.
		/// </param>
		private void  Copy(System.IO.FileInfo from, System.IO.FileInfo to)
		{
			FileStream inStream = from.OpenRead();
			// FileMode.Create truncates an existing backup; if the copy fails midway the backup is
			// left partial while the store itself is untouched.
			FileStream outStream = new System.IO.FileStream(to.FullName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);

			try
			{
				Streams.PipeAll(inStream, outStream);
			}
			finally
			{
				inStream.Close();
				outStream.Close();
			}
		}        
	}
}
