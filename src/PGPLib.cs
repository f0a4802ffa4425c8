/*
 * Wraps the BouncyCastle OpenPGP API to encrypt, decrypt, sign, sign-and-encrypt and verify files
 * and strings. Encryption builds a literal data packet, compresses it with Zip and encrypts it
 * with CAST5 to the first encryption-capable public key found, writing to a file or returning an
 * ASCII-armored string. Signing writes a one-pass signature header, the literal data and the final
 * signature packet inside a compressed stream, optionally inside encryption and armor. Decryption
 * goes through ParseEncryptedData, which finds the matching secret key and then hands the
 * cleartext packets to the compressed, one-pass-signed, old-style-signed or plain literal
 * handlers; these write the data to disk and check the signature when a public key stream is
 * supplied. Several public methods close the streams passed to them, as their remarks state.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;


namespace CalvoRia
{
    /// <summary>
    /// Holds no per-call state: every operation reads its keys again from the streams, files or
    /// strings it is given, and the helpers below only pass packet objects and streams between each
    /// other.
    /// </summary>
    public class PGPLib
    {
        /// <summary>
        /// Static, so one value is shared by all instances of the class.
        /// </summary>
        private static bool nagged = false;

        /// <summary>
        /// ShowNagDialog has an empty body, so constructing an instance has no effect beyond
        /// allocation.
        /// </summary>
        public PGPLib()
        {
            ShowNagDialog();
        }

        private static void ShowNagDialog()
        {
        }     
        
		
		/// <summary>
		/// Decrypts a file and verifies the signature inside against the given public key.
		/// </summary>
		/// <remarks>
        /// This method will close any stream you have opened for parameters you have passed,
        /// so don't forget to dispose your streams after 
        /// calling it, if you need them any longer. 
        /// When specifying files, you are free to participate lock on 
        /// file, or not before calling the method
        /// </remarks>
        /// <param name="encryptedFileName">The file that must be decrypted</param>
        /// <param name="privateKeyFileName">The key, required for decrypting</param>
        /// <param name="privateKeyPassword">The password for your key</param>
		/// <param name="publicKeyFile">Used to verify the signature against</param>
        /// <param name="outputFileName">Where to save the decrypted data</param>
		/// <returns>True when the file was decrypted; a SignatureException is thrown if the message is not signed or the signature does not match the public key</returns>
        public bool DecryptAndVerifyFile(
            string encryptedFileName, string privateKeyFileName,
            string privateKeyPassword, string publicKeyFile, string outputFileName)
        {
            // Opened read-only with FileShare.Read, so other readers may keep the encrypted file
            // open at the same time.
            Stream encryptedFileStream = new FileStream(encryptedFileName, FileMode.Open,FileAccess.Read, FileShare.Read);
            // The decoder stream accepts both ASCII-armored and binary input, so callers need not
            // say which format the file uses.
            Stream input = PgpUtilities.GetDecoderStream(encryptedFileStream);  // throws IOException

            try
            {
                PgpObjectFactory pgpF = new PgpObjectFactory(input);
                PgpEncryptedDataList enc;

                // NextPgpObject parses packets lazily, one at a time, so only the outer packet
                // header is read here.
                PgpObject o = pgpF.NextPgpObject();
                //
                // the first object might be a PGP marker packet.
                //
                if (o is PgpMarker)
                {
                    // OpenPGP allows a leading marker packet that carries no data; it is skipped
                    // so the next object can be the encrypted data list.
                    o = pgpF.NextPgpObject();
                }

                if (o is PgpEncryptedDataList)
                {
                    enc = (PgpEncryptedDataList)o;
                }
                else
                {
                    throw new PgpException("unknown message format: " + o.GetType().FullName);
                }

                // Declared outside the try so the finally can close whichever of the two key files
                // was opened before a failure.
                Stream privateKeyStream = null;
				Stream publicKeyStream = null;

                try
                {   
					privateKeyStream = new FileStream(privateKeyFileName, FileMode.Open,FileAccess.Read, FileShare.Read);
					// Passing a non-null public key stream makes a signature mandatory: the parse
					// helpers raise SignatureException for unsigned content or for a signature
					// that does not verify.
					publicKeyStream = new FileStream(publicKeyFile, FileMode.Open,FileAccess.Read, FileShare.Read);

                    // The returned file name is discarded; the cleartext goes to outputFileName,
                    // or to the name embedded in the message when outputFileName is null.
                    ParseEncryptedData(enc, privateKeyStream, privateKeyPassword, publicKeyStream, outputFileName);
                }
                finally
                {
                    if (privateKeyStream != null) privateKeyStream.Close();
					if (publicKeyStream != null) publicKeyStream.Close();
                }

                // Every failure leaves through an exception, so this method returns true whenever
                // it returns at all.
                return true;
            }            
            catch (SignatureException sigEx)
            {
				throw sigEx;
			}
			catch (PgpException pgpE)
            {
                throw pgpE;
            }
            finally
            {
                // Runs on success and failure alike.
                input.Close();
            }
        }

        /// <summary>
        /// Decrypts an encrypted file
        /// This method will close any stream you have opened for parameters you have passed, so don't forget to dispose your streams after calling it, if you need them any longer. 
        /// </summary>
        /// <param name="encryptedFileName">The file to be decrypted</param>
        /// <param name="privateKeyFileName">The key, required for decrypting</param>
        /// <param name="privateKeyPassword">The password for your key</param>
        /// <param name="outputFileName">Where to save the decrypted data</param>
        /// <returns>The name of the file that was saved after decryption (the original name of the encrypted file if no outputFileName is passed)</returns>
        public string DecryptFile(
            string encryptedFileName, string privateKeyFileName,
            string privateKeyPassword, string outputFileName)
        {
            // This two-argument FileStream constructor requests read and write access to the key
            // file, unlike the read-only opens elsewhere; the overload below closes the stream it
            // receives.
            return DecryptFile(encryptedFileName, new FileStream(privateKeyFileName, FileMode.Open), privateKeyPassword, outputFileName);
        }    
                
		/// <summary>
		/// Use DecryptAndVerifyFile in order to verify the signature also
		/// </summary>
        public string DecryptFile(string encryptedFileName, Stream privateKeyStream, string privateKeyPassword, string outputFileName)
        {
            // FileShare.Read lets other processes read the encrypted file while it is being
            // decrypted.
            Stream encryptedFileStream = new FileStream(encryptedFileName, FileMode.Open,FileAccess.Read, FileShare.Read);
            Stream input = PgpUtilities.GetDecoderStream(encryptedFileStream);
            char[] passPhrase = privateKeyPassword.ToCharArray();

            // Stays null until ParseEncryptedData returns; any exception leaves the method before
            // the return.
            string decryptedFileName = null;
            try
            {
                PgpObjectFactory pgpF = new PgpObjectFactory(input);
                PgpEncryptedDataList enc;

                PgpObject o = pgpF.NextPgpObject();
                //
                // the first object might be a PGP marker packet.
                //
                if (o is PgpMarker)
                {
                    o = pgpF.NextPgpObject();
                }

                if (o is PgpEncryptedDataList)
                {
                    enc = (PgpEncryptedDataList)o;
                }
                else
                {
                    // NextPgpObject gives null when the input contains no packets, for example an
                    // empty file, and that case gets its own message.
                    if (o == null)
                    {
                        throw new PgpException("cannot read encrypted file. ");
                    }
                    throw new PgpException("unknown message format: " + o.GetType());
                }

                // No public key stream is passed, so signatures inside the message are read past
                // without being checked and unsigned messages are accepted.
                decryptedFileName = ParseEncryptedData(enc, privateKeyStream, privateKeyPassword, null, outputFileName);
                
            }
            catch (PgpException pgpEx)
            {
                throw pgpEx;
            }
            finally
            {
                // The caller's private key stream is closed here too, whether or not decryption
                // succeeded.
                if (input != null) input.Close();
                if (privateKeyStream != null) privateKeyStream.Close();
            }

            return (decryptedFileName);
        }

		/// <summary>
		/// Encrypts a file
		/// </summary>
		/// <remarks>
        /// This method will close any stream you have opened for parameters you have passed,
        /// so don't forget to dispose your streams after 
        /// calling it, if you need them any longer. 
        /// When specifying files, you are free to participate lock on 
        /// file, or not before calling the method
        /// </remarks>
        /// <param name="dataFileName">The data that must be encrypted</param>
        /// <param name="publicKeyFileName">The public key used for encryption</param>
        /// <param name="outputFileName">Where to save the encrypted result</param>
        /// <param name="asciiArmor">Should OpenPGP Ascii armor be applied</param>
        /// <param name="withIntegrityCheck">Should integrity check be performed</param>			
        public void EncryptFile(string dataFileName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Starts as null so that closeStream, which ignores null, is still valid if opening
            // the key file throws.
            FileStream publicKeyStream = null;
            try
            {
                publicKeyStream = new FileStream(publicKeyFileName, FileMode.Open,FileAccess.Read, FileShare.Read); 

                // The stream overload also closes publicKeyStream; the second close in the finally
                // below has no further effect.
                EncryptFile(dataFileName, publicKeyStream, outputFileName, asciiArmor, withIntegrityCheck);
            }
            catch (IOException ioEx)
            {
                throw ioEx;
            }
            finally
            {
                closeStream(publicKeyStream);
            }
        }

        public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {   
                // Done before the output file is created, so a key file without an encryption key
                // raises ArgumentException and leaves no output file.
                PgpPublicKey publicKey = ReadPublicKey(publicKeyStream);

                Stream fileOutput = null;
                // FileMode.Create truncates an existing output file.
                Stream output = new FileStream(outputFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                // With armor, output becomes the ArmoredOutputStream and fileOutput keeps the raw
                // file, so both can be closed in the finally: the armor first, which writes its
                // footer, then the file.
                if (asciiArmor)
                {
                    fileOutput = output;
                    output = new ArmoredOutputStream(fileOutput);
                }

                try
                {
                    //Encapsulate the file to be embedded and compress it
                    MemoryStream compressedEncapsulatedFile = new MemoryStream();
                    // The whole file is compressed into memory first, because the encrypted packet
                    // below is opened with an exact length that must be known before any encrypted
                    // byte is written; memory use therefore grows with the compressed file size.
                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                    // Writes a binary literal packet carrying the file's name, length and last
                    // write time.
                    WriteFileToLiteralData(comData.Open(compressedEncapsulatedFile), PgpLiteralData.Binary, new FileInfo(dataFileName));
                    // Closing the generator finishes the compressed packet, so
                    // compressedEncapsulatedFile.Length is final before it is used as the
                    // encrypted length.
                    comData.Close();

                    // CAST5 with a random session key from SecureRandom; withIntegrityCheck adds a
                    // modification detection code that ParseEncryptedData checks on decryption.
                    PgpEncryptedDataGenerator pk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, withIntegrityCheck, new SecureRandom());
                    // A single recipient: only the holder of this key's secret part can decrypt.
                    pk.AddMethod(publicKey);

                    // Opening with a length writes a definite-length packet, so exactly
                    // compressedEncapsulatedFile.Length bytes must follow.
                    Stream encryptedOut = pk.Open(output, compressedEncapsulatedFile.Length);
                    //Write the compressed encapsulated file
                    MemoryStreamToFile(encryptedOut, compressedEncapsulatedFile);
                }
                catch (PgpException pgpE)
                {
                    throw pgpE;
                }
                finally
                {
                    // Order matters: output, which is the armor wrapper when asciiArmor is set, is
                    // closed before the raw file stream; the caller's public key stream is closed
                    // as well.
                    if (output != null) output.Close();
                    if (asciiArmor) fileOutput.Close();
                    publicKeyStream.Close();
                }
            }
            catch (IOException ioE)
            {
                throw ioE;
            }   
        }   


        /// <summary>
        /// Copies the used part of a MemoryStream to a stream in 64 KiB chunks, reading straight
        /// from the internal buffer. For 150,000 bytes the loop writes 65,536, 65,536 and then
        /// 18,928 bytes. The target stream is closed on the way out, which for the encrypted stream
        /// finishes the encrypted packet.
        /// </summary>
        private void MemoryStreamToFile(Stream file, MemoryStream memory)
        {
            try
            {
                // Disposing the BufferedStream also disposes the stream it wraps, so the encrypted
                // stream is closed when the using block ends.
                using (Stream outputStream = new BufferedStream(file))
                {
                    // GetBuffer returns the internal array without copying; it may be longer than
                    // the data, so only the first memory.Length bytes are copied.
                    byte[] memBuffer = memory.GetBuffer();
                    long len = memory.Length;
                    int offset = 0;
                    byte[] decodedBuffer = new byte[65536];

                    // Stops once all bytes are copied, and is skipped entirely for an empty
                    // MemoryStream.
                    while (len > 0)
                    {   
                        int bytesRead;
                        // The last chunk is shorter than the 65,536-byte buffer; the cast is in
                        // range because len is at most the buffer length here.
                        if (len > decodedBuffer.Length)
                        {   
                            bytesRead = decodedBuffer.Length;
                        }
                        else
                        {   
                            bytesRead = (int)len;
                        }
                        Array.Copy(memBuffer, offset, decodedBuffer, 0, bytesRead);
                        outputStream.Write(decodedBuffer, 0, bytesRead);

                        len -= bytesRead;
                        offset += bytesRead;
                    }    

                    // Flush pushes the remaining buffered bytes to the encrypted stream before it
                    // is closed.
                    outputStream.Flush();
                    outputStream.Close();
                }
            }
            finally
            {
                // closeStream ignores IOException, so a failure here does not replace an exception
                // raised by the copy.
                closeStream(file);
            }    
        }
        /// <summary>
        /// Writes a file as a literal data packet whose header takes its name, length and last
        /// write time from the FileInfo. The input file is closed first, then the literal stream,
        /// which ends the packet.
        /// </summary>
        private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file)
        {
            Stream localFileContent = file.OpenRead();
            Stream pOut = new PgpLiteralDataGenerator().Open(
                outputStream, fileType, file.Name, file.Length, file.LastWriteTime);
            PipeAll(localFileContent, pOut);
            localFileContent.Close();
            pOut.Close();
        }

        /// <summary>
        /// Copies in 10 KiB chunks until Read returns 0; neither stream is closed here.
        /// </summary>
        private static void PipeAll(Stream inStr, Stream outStr)
        {
            byte[] bs = new byte[10240];
            int numRead;

            while ((numRead = inStr.Read(bs, 0, bs.Length)) > 0)
            {
                outStr.Write(bs, 0, numRead);
            }
        }


        /// <summary>
        /// Encrypts a string
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted</param>
        /// <param name="publicKeyAscii">The public key in ASCII format used for encryption</param>
        /// <returns>The encrypted string in ASCII representation</returns>
        public string EncryptString(string stringToEncrypt, string publicKeyAscii)
        {
            // The plaintext and the armored key text are both turned into bytes with
            // Encoding.Default, and the armored result is turned back into a string with the same
            // encoding.
            try
            {
                Stream dataFileStream = new MemoryStream(Encoding.Default.GetBytes(stringToEncrypt));
                // ReadPublicKey's decoder stream removes the ASCII armor, so the key is given as
                // armored text.
                Stream publicKeyFileStream = new MemoryStream(Encoding.Default.GetBytes(publicKeyAscii));

                PgpPublicKey publicKey = ReadPublicKey(publicKeyFileStream);
                MemoryStream outputMemoryStream = new MemoryStream();

                // The result is always armored, so the returned string holds only printable
                // characters.
                ArmoredOutputStream armoredOutput = new ArmoredOutputStream(outputMemoryStream);
                

                try
                {
                    //Encapsulate the file to be embedded and compress it
                    MemoryStream compressedEncapsulatedFile = new MemoryStream();
                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                    // Text-mode literal packet with the fixed name "text.txt" and the current
                    // time; the length is the byte count of the encoded string. This overload also
                    // closes dataFileStream.
                    this.WriteFileToLiteralData(comData.Open(compressedEncapsulatedFile), PgpLiteralData.Text, dataFileStream, "text.txt", dataFileStream.Length, DateTime.Now);
                    comData.Close();

                    // The integrity check is always on here, unlike EncryptFile, where it is
                    // optional.
                    PgpEncryptedDataGenerator pk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, true, new SecureRandom());
                    pk.AddMethod(publicKey);

                    // ToArray copies exactly the compressed bytes, so the length passed to Open
                    // matches what is written.
                    byte[] bytes = compressedEncapsulatedFile.ToArray();

                    Stream encryptedOut = pk.Open(armoredOutput, bytes.Length);
                    //Write the compressed encapsulated file                    
                    encryptedOut.Write(bytes, 0, bytes.Length);                    
                    // Closing the encrypted stream finishes the encrypted packet, and closing the
                    // armor writes its footer; both must happen before outputMemoryStream is read,
                    // or the returned text would be cut short.
                    encryptedOut.Close();

                    armoredOutput.Close();

                    // Armored output is plain ASCII, so decoding it with Encoding.Default yields
                    // the same characters.
                    return (Encoding.Default.GetString(outputMemoryStream.ToArray()));
                }
                catch (PgpException pgpE)
                {
                    throw pgpE;
                }
                finally
                {
                    // The return value has already been computed; these closes repeat ones done
                    // above and have no further effect.
                    dataFileStream.Close();
                    armoredOutput.Close();
                    outputMemoryStream.Close();
                    publicKeyFileStream.Close();
                }
            }
            catch (IOException ioE)
            {
                throw ioE;
            }
        }    

        /// <summary>
        /// Encrypts a string
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted</param>
        /// <param name="publicKeyFile">The name of the file containing the public key used for encryption</param>
        /// <returns>The encrypted string in ASCII representation</returns>
        public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
        {
            // Same steps as the string-key overload, except that the key is read from a file and
            // the finally uses closeStream, which ignores IOExceptions while closing.
            try
            {
                Stream dataFileStream = new MemoryStream(Encoding.Default.GetBytes(stringToEncrypt));
                // FileInfo.OpenRead opens the key file read-only; it is closed in the finally.
                Stream publicKeyFileStream = publicKeyFile.OpenRead();

                PgpPublicKey publicKey = ReadPublicKey(publicKeyFileStream);
                MemoryStream outputMemoryStream = new MemoryStream();

                ArmoredOutputStream armoredOutput = new ArmoredOutputStream(outputMemoryStream);


                try
                {
                    //Encapsulate the file to be embedded and compress it
                    MemoryStream compressedEncapsulatedFile = new MemoryStream();
                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                    // Text-mode literal packet with the fixed name "text.txt"; this overload also
                    // closes dataFileStream.
                    this.WriteFileToLiteralData(comData.Open(compressedEncapsulatedFile), PgpLiteralData.Text, dataFileStream, "text.txt", dataFileStream.Length, DateTime.Now);
                    comData.Close();

                    // CAST5 with the integrity check always on.
                    PgpEncryptedDataGenerator pk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, true, new SecureRandom());
                    pk.AddMethod(publicKey);

                    byte[] bytes = compressedEncapsulatedFile.ToArray();

                    Stream encryptedOut = pk.Open(armoredOutput, bytes.Length);
                    //Write the compressed encapsulated file                    
                    encryptedOut.Write(bytes, 0, bytes.Length);                    
                    encryptedOut.Close();

                    // The armor footer must be written before the memory stream is read below.
                    armoredOutput.Close();

                    return (Encoding.Default.GetString(outputMemoryStream.ToArray()));
                }
                catch (PgpException pgpE)
                {
                    throw pgpE;
                }
                finally
                {
                    closeStream(dataFileStream);
                    closeStream(armoredOutput);
                    closeStream(outputMemoryStream);
                    closeStream(publicKeyFileStream);
                }
            }
            catch (IOException ioE)
            {
                throw ioE;
            }
        }    



        //Incorporate the signedFile with the signature in a compressed and encrypted file

        /// <summary>
        /// Combines the two actions - EncryptFile and SignFile in a single call
        /// </summary>
        /// <param name="inputFileName">The file containing the data to be encrypted and signed</param>
        /// <param name="privateKeyFileName">The key to be used for signing</param>
        /// <param name="password">The password for the key to be used for signing</param>
        /// <param name="publicKeyFileName">The public key to be used for encryption</param>
        /// <param name="outputFileName">Where to save the resulting encryped and signed file</param>
        /// <param name="armor">Specifies whether to use ASCII Armor</param>
        /// <param name="withIntegrityCheck">Specifies whether to use file integrity check</param>
        public void SignAndEncryptFile(string inputFileName,string privateKeyFileName,string password,
            string publicKeyFileName,string outputFileName,bool armor,bool withIntegrityCheck)
        {
            // Opens the key files for reading and creates or truncates the output file; the stream
            // overload closes all three streams.
            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
            FileInfo publicKeyFile = new FileInfo(publicKeyFileName);
            FileInfo outputFile = new FileInfo(outputFileName);
            // The input file name is passed as both the file to read and the name stored in the
            // message.
            SignAndEncryptFile(inputFileName, inputFileName, 
                               privateKeyFile.OpenRead(), password, 
                        	   publicKeyFile.OpenRead(), outputFile.Create(), 
                        	   armor, withIntegrityCheck);
        }

        /// <summary>
        /// Combines the two actions - EncryptFile and SignFile in a single call
        /// </summary>
        /// <param name="actualFileName">The file containing the data to be encrypted and signed</param>
        /// <param name="embeddedFileName">The embedded filename to be specified</param>
        /// <param name="privateKeyStream">The key to be used for signing</param>
        /// <param name="password">The password for the key to be used for signing</param>
        /// <param name="publicKeyStream">The public key to be used for encryption</param>
        /// <param name="outputStream">Where to save the resulting encryped and signed file</param>
        /// <param name="armor">Specifies whether to use ASCII Armor</param>
        /// <param name="withIntegrityCheck">Specifies whether to use file integrity check</param>
        public void SignAndEncryptFile(string actualFileName,string embeddedFileName,
            	Stream privateKeyStream,string password,
            	Stream publicKeyStream,Stream outputStream,
            	bool armor,bool withIntegrityCheck)
        {
            // Builds nested streams, from outside in: the optional armor, encryption, compression,
            // and within compression the one-pass header, literal data and final signature. They
            // are declared outside the try so the finally can close whichever layers exist,
            // innermost first.
            PgpLiteralDataGenerator literalGenerator = null;

            PgpEncryptedDataGenerator encryptedDataGenerator = null;
            PgpCompressedDataGenerator compressedDataGenerator = null;
            PgpSignatureGenerator signatureGenerator = null;
            Stream encryptedOut = null;
            Stream compressedOut = null;
            Stream lOut = null;
            Stream outputStreamToClose = null;

            // outputStreamToClose keeps the raw stream so it can be closed after the armor wrapper
            // has written its footer.
            if (armor)
            {
                outputStreamToClose = outputStream;
                outputStream = new ArmoredOutputStream(outputStreamToClose);
            }
            try{   
                // The first encryption-capable key in the key stream; none raises
                // ArgumentException before anything is written.
                PgpPublicKey encKey = ReadPublicKey(publicKeyStream);
                encryptedDataGenerator = new PgpEncryptedDataGenerator(
                    SymmetricKeyAlgorithmTag.Cast5,withIntegrityCheck,new SecureRandom());
                
                encryptedDataGenerator.AddMethod(encKey);
                // Opening with a 65,536-byte buffer (1 << 16) writes partial-length packets, so,
                // unlike EncryptFile, the total size need not be known and nothing is staged in
                // memory.
                encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1 << 16]);
                
                compressedDataGenerator = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                // Compression is nested inside encryption, so the signature and data are
                // compressed before being encrypted.
                compressedOut = compressedDataGenerator.Open(encryptedOut);

                // The first signing-capable secret key; ExtractPrivateKey unlocks it with the
                // password.
                PgpSecretKey pgpSec = ReadSecretKey(privateKeyStream);
                PgpPrivateKey pgpPrivKey = pgpSec.ExtractPrivateKey(password.ToCharArray());
                // Signs a SHA-1 hash using the signing key's own public key algorithm.
                signatureGenerator = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
                // BinaryDocument means the data is hashed byte for byte, with no line ending
                // normalisation.
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                // The break after the first pass puts only the first user ID into the signer user
                // ID subpacket; a key with no user IDs gets no hashed subpackets.
                foreach (string userId in pgpSec.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();          
                    spGen.SetSignerUserId(false, userId);
                    signatureGenerator.SetHashedSubpackets(spGen.Generate());
                    // Just the first one!
                    break;
                }
                // The one-pass header goes before the literal data so a verifier can hash the data
                // while reading it; false marks it as not nested.
                signatureGenerator.GenerateOnePassVersion(false).Encode(compressedOut);

                literalGenerator = new PgpLiteralDataGenerator();
                FileInfo embeddedDataFile = new FileInfo(embeddedFileName);
                FileInfo actualDataFile = new FileInfo(actualFileName);
                // The literal packet carries the embedded name and the actual file's last write
                // time, and uses partial-length packets with a 64 KiB buffer.
                lOut = literalGenerator.Open(
                    compressedOut, PgpLiteralData.Binary,
                    embeddedDataFile.Name, actualDataFile.LastWriteTime, new byte[1 << 16]);
                FileStream fIn = actualDataFile.OpenRead();
                byte[] buf = new byte[1 << 16];
                int len;
                // Each chunk is both written and hashed, so the signature covers exactly the bytes
                // stored in the literal packet.
                while ((len = fIn.Read(buf, 0, buf.Length)) > 0)
                {
                    lOut.Write(buf, 0, len);
                    signatureGenerator.Update(buf, 0, len);
                }
                fIn.Close();

            }
            finally
            {
                // Order matters: the literal packet is closed first, then the signature packet is
                // appended inside the compressed stream, then compression, encryption, the armor
                // and the raw output are closed in turn, each finishing its own packet or footer.
                if (lOut != null) lOut.Close();
                if (literalGenerator != null) literalGenerator.Close();
                if (signatureGenerator != null) signatureGenerator.Generate().Encode(compressedOut);
                if (compressedOut != null) compressedOut.Close();
                if (compressedDataGenerator != null) compressedDataGenerator.Close();
                if (encryptedOut != null) encryptedOut.Close();                
                if (encryptedDataGenerator != null) encryptedDataGenerator.Close();
                // When armor is on this is the ArmoredOutputStream, whose close writes the armor
                // footer before the raw stream is closed below.
                outputStream.Close();

                if (armor) outputStreamToClose.Close();
                // The caller's key streams are closed too, as are the streams opened by the
                // path-based overload.
                privateKeyStream.Close();
                publicKeyStream.Close();
            }
        }

		/// <summary>
		/// signs the specified file
		/// </summary>
        /// <remarks>
        /// This method will close any stream you have opened for parameters you have passed,
        /// so don't forget to dispose your streams after 
        /// calling it, if you need them any longer. 
        /// When specifying files, you are free to participate lock on 
        /// file, or not before calling the method
        /// </remarks>
        public void SignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // The key is opened read-only; the output file is created or truncated.
            Stream privateKeyStream = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            Stream outputStream = new FileStream(signedFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                SignFile(fileName, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
            }
            finally
            {
                if (privateKeyStream != null) privateKeyStream.Close();
                // The overload closes only the stream it writes to, which is the armor wrapper
                // when asciiArmor is set, so closing outputStream here makes sure the raw file is
                // closed either way.
                if (outputStream != null) outputStream.Close();
            }
        }

        /// <summary>
        /// Produces a one-pass signed, ZLib-compressed, unencrypted message: a one-pass header, a
        /// binary literal packet and the SHA-1 signature. keyIn is left open; outStream, or its
        /// armor wrapper, is closed at the end.
        /// </summary>
        public void SignFile(string fileName, Stream keyIn, string privateKeyPassword,Stream outStream,bool asciiArmor)
        {             
            // Armor
            if (asciiArmor)
            {
                // After this, outStream refers to the armor wrapper, and the close at the end
                // writes the armor footer.
                outStream = new ArmoredOutputStream(outStream);
            }
            PgpSecretKey pgpSec = ReadSecretKey(keyIn);
            PgpPrivateKey pgpPrivKey = pgpSec.ExtractPrivateKey(privateKeyPassword.ToCharArray());
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);
            // No break here: each SetHashedSubpackets call replaces the previous set, so the
            // signature carries the last user ID rather than the first.
            foreach (string userId in pgpSec.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // ZLib here, whereas the encryption paths use Zip.
            PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(CompressionAlgorithmTag.ZLib);
            BcpgOutputStream bOut = new BcpgOutputStream(cGen.Open(outStream));

            // The one-pass header is written before the data so verification can hash while
            // reading.
            sGen.GenerateOnePassVersion(false).Encode(bOut);
            FileInfo file = new FileInfo(fileName);
            FileStream fIn = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
            // This Open overload takes the name, length and modification time from the FileInfo,
            // so the literal packet has a definite length.
            Stream lOut = lGen.Open(bOut, PgpLiteralData.Binary, file);
            int ch = 0;

            // ReadByte returns -1 at the end of the file; each byte is written and hashed one at a
            // time.
            while ((ch = fIn.ReadByte()) >= 0)
            {
                lOut.WriteByte((byte)ch);
                sGen.Update((byte)ch);
            }

            fIn.Close();
            // The literal packet has a definite length, so it is complete once every byte is
            // written, and the signature can follow in bOut before lGen is closed.
            sGen.Generate().Encode(bOut);
            lGen.Close();
            // Closing the compressor finishes the compressed packet; closing outStream then writes
            // the armor footer when asciiArmor is set.
            cGen.Close();
            outStream.Close();
        }

        /// <summary>
        /// Expects the layout that SignFile writes: compressed data holding a one-pass signature
        /// list, a literal packet and a signature list. Any other layout fails at one of the casts.
        /// Only the first one-pass entry and the first signature are checked. As a side effect, the
        /// literal data is written to a file in the current directory.
        /// </summary>
        public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream)
        {
            // Accepts both armored and binary signed data.
            dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);
            PgpObjectFactory pgpFact = new PgpObjectFactory(dataFileStream);
            PgpCompressedData compressedData = (PgpCompressedData)pgpFact.NextPgpObject();
            pgpFact = new PgpObjectFactory(compressedData.GetDataStream());
            PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpFact.NextPgpObject();
            PgpOnePassSignature onePassSignature = onePassSignatureList[0];
            PgpLiteralData literalData = (PgpLiteralData)pgpFact.NextPgpObject();
            Stream literalDataStream = literalData.GetInputStream();
            int ch;
            // The bundle is built straight from the decoded key stream, and the key is chosen by
            // the one-pass entry's key ID.
            PgpPublicKeyRingBundle pgpRing = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(publicKeyStream));
            PgpPublicKey publicKey = pgpRing.GetPublicKey(onePassSignature.KeyId);
            // Path.GetFileName strips any directories from the embedded name, so the file lands in
            // the current working directory; an existing file with that name is truncated.
            FileStream outFs = new FileStream(Path.GetFileName(literalData.FileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            onePassSignature.InitVerify(publicKey);

            while ((ch = literalDataStream.ReadByte()) >= 0)
            {
                onePassSignature.Update((byte)ch);
                outFs.WriteByte((byte)ch);
            }
            outFs.Close();
            // The signature list follows the literal data, so it can only be read after the
            // literal stream has been consumed.
            PgpSignatureList signatureList = (PgpSignatureList)pgpFact.NextPgpObject();
            if (onePassSignature.Verify(signatureList[0])) 
                return true;
            return false;
        }

        /// <summary>
        /// Both files are opened read-only and closed in the finally, whether verification returns
        /// or throws.
        /// </summary>
        public bool VerifyFile(string dataFileName, string publicKeyFileName)
        {
            Stream publicKeyStream = new FileStream(publicKeyFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            Stream dataFileStream = new FileStream(dataFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                return VerifyStream(dataFileStream, publicKeyStream);
            }
            finally
            {
                if (publicKeyStream!=null) publicKeyStream.Close();
                if (dataFileStream != null) dataFileStream.Close();
            }
        }

        /// <summary>
        /// Writes the literal data to outputFileName, or to the embedded name with its directories
        /// removed; for example an embedded "docs/report.pdf" with a null outputFileName gives
        /// "report.pdf" in the current directory. The data is copied in 512-byte reads and the path
        /// used is returned.
        /// </summary>
        private string ParseLiteralData(PgpLiteralData ld, string outputFileName)
        {
            string name = Path.GetFileName(ld.FileName);

            if (outputFileName != null)
            {
                name = outputFileName;
            }

            // FileMode.Create replaces an existing file with the same name.
            FileStream fOut = new FileStream(name, FileMode.Create);

            Stream unc = ld.GetInputStream();
            const int BufferSize = 512;
            byte[] buffer = new byte[BufferSize];
            int len;

            while ((len = unc.Read(buffer, 0, buffer.Length)) > 0)
            {
                fOut.Write(buffer, 0, len);
            }
            fOut.Close();

            return name;
        }

        /// <summary>
        /// Same as the overload above, but also feeds every chunk to the one-pass signature when
        /// one is given, so ParseSignedData can verify after the copy.
        /// </summary>
        private string ParseLiteralData(PgpLiteralData ld, PgpOnePassSignature ops, string outputFileName)
        {
            string name = Path.GetFileName(ld.FileName);

            if (outputFileName != null)
            {
                name = outputFileName;
            }

            FileStream fOut = new FileStream(name, FileMode.Create);

            Stream unc = ld.GetInputStream();

            const int BufferSize = 512;
            byte[] buffer = new byte[BufferSize];
            int len;            
            while ((len = unc.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (ops != null)
                {
                    ops.Update(buffer, 0, len);
                }
                fOut.Write(buffer, 0, len);
            }
            fOut.Close();

            return name;
        }

        /// <summary>
        /// For messages where the signature packet comes before the data; each chunk is fed to that
        /// signature, which is verified after the copy.
        /// </summary>
        private string ParseLiteralDataVersion3(PgpLiteralData ld, PgpSignature signature, string outputFileName)
        {
            string name = Path.GetFileName(ld.FileName);

            if (outputFileName != null)
            {
                name = outputFileName;
            }

            FileStream fOut = new FileStream(name, FileMode.Create);

            Stream unc = ld.GetInputStream();

            const int BufferSize = 512;
            byte[] buffer = new byte[BufferSize];
            int len;            
            while ((len = unc.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (signature != null)
                {
                    signature.Update(buffer, 0, len);
                }
                fOut.Write(buffer, 0, len);
            }
            fOut.Close();

            return name;
        }

        /// <summary>
        /// Decompresses and dispatches on the first inner packet. When a public key stream is given
        /// and the content is a bare literal packet, SignatureException is raised before anything
        /// is written.
        /// </summary>
        private string ParseCompressedData(PgpCompressedData compressedData, Stream publicKeyStream, string outputFileName)
        {
            PgpObjectFactory pgpFact = new PgpObjectFactory(compressedData.GetDataStream());

            object message = pgpFact.NextPgpObject();

            if (message is PgpLiteralData)
            {
                if (publicKeyStream != null)
                    throw new SignatureException("Message not Signed with this Public Key!");
                return ParseLiteralData((PgpLiteralData)message, outputFileName);
            }
            else if (message is PgpOnePassSignatureList)
            {                
                // One-pass signed content: the signature header, then the literal data, then the
                // signature.
                return ParseSignedData((PgpOnePassSignatureList)message, pgpFact, publicKeyStream, outputFileName);
            }            
            else if (message is PgpSignatureList)
            {
                // A signature list first means the old-style layout, where the full signature
                // comes before the literal data.
                return ParseSignedDataVersion3( (PgpSignatureList)message, pgpFact, publicKeyStream, outputFileName);
            }
            else
            {
                throw new PgpException("unknown message encountered: " + message.GetType());
            }            
        }

        /// <summary>
        /// ReadPublicVerificationKey throws instead of returning null, so this loop stops after its
        /// first pass: the first one-pass entry is paired with the first verification key in the
        /// stream, and key IDs are not compared. InitVerify must run before ParseLiteralData feeds
        /// it data.
        /// </summary>
        private string ParseSignedData(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, Stream publicKeyStream, string outputFileName)
        {
            PgpOnePassSignature ops = null;
            PgpPublicKey key = null;

            if (publicKeyStream != null)
            {
                for (int i = 0; i != onePassList.Count; i++)
                {
                    ops = onePassList[i];
                    key = ReadPublicVerificationKey(publicKeyStream);

                    if (key != null)
                    {
                        break;
                    }

                }

                ops.InitVerify(key);
            }

            // The literal data packet comes next in one-pass layout; anything else raises
            // PgpException.
            object message = factory.NextPgpObject();
            string fileName = "";

            if (message is PgpLiteralData)
            {
                fileName = ParseLiteralData((PgpLiteralData)message, ops, outputFileName);
            }
            else
            {
                throw new PgpException("unknown message encountered: " + message.GetType());
            }

            // read the data at the end as signature packets will appear after literal data 
            // (lazy parsing - if you call NextPgpObject it will not read the literal data from very beginning) 
            message = factory.NextPgpObject();

            // The hash gathered while copying is compared with the first trailing signature; a
            // mismatch raises SignatureException after the output file has already been written.
            if ((message != null) && (publicKeyStream!=null)) 
            {
                PgpSignatureList signatureList = (PgpSignatureList)message;
                if (ops.Verify(signatureList[0]) == false)
                    throw new SignatureException("Message not Signed with this Public Key!");
            }
              
            return fileName;
        }

        /// <summary>
        /// The signature is read before the data, so it is set up for verification here, before the
        /// literal data is hashed into it.
        /// </summary>
        private string ParseSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, Stream publicKeyStream, string outputFileName)
        {
            PgpSignature signature = null;

            if (publicKeyStream != null)
            {
                PgpPublicKey key = ReadPublicVerificationKey(publicKeyStream);

                signature = signatureList[0];
                signature.InitVerify(key);
            }

            object message = factory.NextPgpObject();
            string fileName = "";
            if (message is PgpLiteralData)
            {
                fileName = ParseLiteralDataVersion3((PgpLiteralData)message, signature, outputFileName);
            }
            else
            {
                throw new PgpException("unknown message encountered: " + message.GetType());
            }

            // Checked only after the copy, so a failing signature raises SignatureException with
            // the output file already written.
            if ((signature != null) && (signature.Verify() == false))
                throw new SignatureException("Message not Signed with this Public Key!");

            return fileName;
        }

        /// <summary>
        /// Tries each recipient entry in turn until a secret key in the key stream matches its key
        /// ID, decrypts the content, dispatches on the first cleartext packet and finally checks
        /// the integrity code. The key stream is rewound for every entry, so it must support
        /// seeking.
        /// </summary>
        private string ParseEncryptedData(PgpEncryptedDataList enc, Stream privateKeyStream, string passwd, Stream publicKeyStream, string outputFileName)
        {
            PgpPrivateKey privateKey = null;
                        
            PgpPublicKeyEncryptedData publicKeyEncryptedData = null;
            // FindSecretKey reads the key stream to its end, so the starting Position is saved for
            // rewinding before each try.
            long keyStart = privateKeyStream.Position;
            foreach (PgpPublicKeyEncryptedData pked in enc.GetEncryptedDataObjects())
            {
                publicKeyEncryptedData = pked;
                privateKeyStream.Position = keyStart;
                privateKey = FindSecretKey(privateKeyStream, pked.KeyId, passwd.ToCharArray());
                if (privateKey != null)
                {
                    break;
                }
            }
            
            // No recipient entry matched any secret key in the stream.
            if (privateKey == null)
            {
                throw new ArgumentException("secret key for message not found.");
            }

            // The private key unlocks the session key, and the returned stream yields the
            // decrypted packets.
            Stream clear = publicKeyEncryptedData.GetDataStream(privateKey);

            PgpObjectFactory pgpFact = new PgpObjectFactory(clear);

            object message = pgpFact.NextPgpObject();
            string fileName;

            // Compressed content is what EncryptFile and SignAndEncryptFile produce; the other two
            // branches handle uncompressed signed or literal content.
            if (message is PgpCompressedData)
            {
                fileName = ParseCompressedData((PgpCompressedData)message, publicKeyStream, outputFileName);
            }
            else if (message is PgpOnePassSignatureList)
            {
                fileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, publicKeyStream, outputFileName);
            }
            else if (message is PgpLiteralData)
            {
                if (publicKeyStream != null)
                    throw new SignatureException("Message not Signed with this Public Key!");
                fileName = ParseLiteralData((PgpLiteralData)message, outputFileName);
            }            
            else
            {
                throw new PgpException("unknown message encountered: " + message.GetType());
            }

            // The modification detection code sits at the end of the encrypted stream, so it can
            // only be checked after all content has been read; on failure the output file has
            // already been written. Messages without integrity protection skip this check.
            if (publicKeyEncryptedData.IsIntegrityProtected() && !publicKeyEncryptedData.Verify())
            {
                throw new PgpException("message failed integrity check");
            }

            return fileName;
        }

        /// <summary>
        /// Builds a secret key ring bundle from the stream and looks up the key ID across all its
        /// rings; it returns null when the ID is absent and otherwise unlocks the key with the pass
        /// phrase.
        /// </summary>
        private static PgpPrivateKey FindSecretKey(Stream keyIn, long keyID, char[] pass)
        {
            PgpSecretKeyRingBundle pgpSec = new PgpSecretKeyRingBundle(
                PgpUtilities.GetDecoderStream(keyIn));

            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyID);

            if (pgpSecKey == null)
            {
                return null;
            }

            return pgpSecKey.ExtractPrivateKey(pass);
        }

        /// <summary>
        /// Returns the first key with IsEncryptionKey set, scanning rings and then keys in file
        /// order; for example, a ring with a sign-only master key and an encryption subkey yields
        /// the subkey. ArgumentException is raised when there is none.
        /// </summary>
        private static PgpPublicKey ReadPublicKey(Stream inStream)
        {
            inStream = PgpUtilities.GetDecoderStream(inStream);
            PgpPublicKeyRingBundle pgpPub = CreatePgpPublicKeyRingBundle(inStream);
            PgpPublicKey key = null;

            // loop through the keyrings, and gets the encryption keys
            foreach (PgpPublicKeyRing keyring in pgpPub.GetKeyRings())
            {
                // looks into exactly the request file
                foreach (PgpPublicKey key_in_file in keyring.GetPublicKeys())
                {
                    if (key_in_file.IsEncryptionKey)
                    {
                        key = key_in_file;
                        break;
                    }
                }

                if (key != null)
                {
                    break;
                }
            }

            if (key == null)
            {
                throw new ArgumentException("Can't find encryption key in key ring.");
            }

            return key;
        }

        
        /// <summary>
        /// Like ReadPublicKey, but takes the first key that IsForVerification accepts.
        /// </summary>
        private static PgpPublicKey ReadPublicVerificationKey(Stream inStream)
        {
            inStream = PgpUtilities.GetDecoderStream(inStream);
            PgpPublicKeyRingBundle pgpPub = CreatePgpPublicKeyRingBundle(inStream);
            PgpPublicKey key = null;

            // loop through the keyrings, and gets the verification keys
            foreach (PgpPublicKeyRing keyring in pgpPub.GetKeyRings())
            {
                // looks into exactly the request file
                foreach (PgpPublicKey key_in_file in keyring.GetPublicKeys())
                {
                    if (IsForVerification(key_in_file))
                    {
                        key = key_in_file;
                        break;
                    }
                }

                if (key != null)
                {
                    break;
                }
            }

            if (key == null)
            {
                throw new ArgumentException("Can't find verification key in key ring.");
            }

            return key;
        }

		/// <summary>
		/// The certification signature types on a master key whose key flags HasKeyFlags checks.
		/// </summary>
		private static int[] MASTER_KEY_CERTIFICATION_TYPES = new int[]{
			PgpSignature.PositiveCertification,
			PgpSignature.CasualCertification,
			PgpSignature.NoCertification,
			PgpSignature.DefaultCertification
                                                                   };
			
		/// <summary>
		/// Keeps only public key rings from the stream, so other objects in the input are ignored
		/// rather than handed to the bundle.
		/// </summary>
		private static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundle(Stream inStream)
        {
            IEnumerable allKeys = new PgpObjectFactory(inStream).AllPgpObjects();
            IList keyRingList = new ArrayList();
           
            foreach(object key in allKeys)
            {
                PgpPublicKeyRing  pgpPub = key as PgpPublicKeyRing;
                if (pgpPub != null)
                    keyRingList.Add(pgpPub);
            }
            return new PgpPublicKeyRingBundle(keyRingList);
        }

        
        /// <summary>
        /// Keeps only secret key rings from the stream, for ReadSecretKey.
        /// </summary>
        private static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundle(Stream inputStream)
        {
            IEnumerable allKeys = new PgpObjectFactory(inputStream).AllPgpObjects();
            IList keyRingList = new ArrayList();
            foreach(object key in allKeys)
            {
                PgpSecretKeyRing  pgpSec = key as PgpSecretKeyRing;
                    if (pgpSec != null)
                    keyRingList.Add(pgpSec);
            }
            return new PgpSecretKeyRingBundle(keyRingList);
            
        }

        /// <summary>
        /// Keys of encryption-only algorithms are rejected outright; any other key needs its
        /// certifying or binding signatures to allow signing data.
        /// </summary>
        private static bool IsForVerification(PgpPublicKey key)
        {
            if (key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt ||
                key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt ||
                key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral || 
                key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman )
            {
                return false;
            } 
			else
            {
                return HasKeyFlags(key,KeyFlags.SignData);
            }
        }

        /// <summary>
        /// For a master key, every certification signature of the listed types must allow the
        /// usage; for a subkey, every subkey binding signature must. A key with no such signatures
        /// passes, since nothing contradicts the usage.
        /// </summary>
        private static bool HasKeyFlags(PgpPublicKey encKey,int keyUsage)
        {
            if (encKey.IsMasterKey)
            {
                for (int kf = 0; kf != MASTER_KEY_CERTIFICATION_TYPES.Length;kf++)
                {
                    foreach (PgpSignature sig in encKey.GetSignaturesOfType(MASTER_KEY_CERTIFICATION_TYPES[kf]))
                    {
                        if (!IsMatchingUsage(sig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else 
            {
                foreach (PgpSignature sig in encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding))
                {
                    if (!IsMatchingUsage(sig, keyUsage))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only key flags in the hashed subpackets count. A signature with no flags subpacket
        /// matches. Flags and usage are ANDed: for example sign 0x02 with flags 0x03 gives 2 and
        /// matches, while flags 0x0C gives 0 and does not.
        /// </summary>
        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage)
        {
            if (sig.GetHashedSubPackets()!=null || sig.GetUnhashedSubPackets()!=null)
            {
                PgpSignatureSubpacketVector sv = sig.GetHashedSubPackets();
                
                if (sv != null && sv.HasSubpacket(SignatureSubpacketTag.KeyFlags))
                {
                    if ((sv.GetKeyFlags() & keyUsage) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first secret key with IsSigningKey set, scanning rings and keys in file
        /// order, and raises ArgumentException when there is none.
        /// </summary>
        private static PgpSecretKey ReadSecretKey(Stream inStream)
        {
            inStream = PgpUtilities.GetDecoderStream(inStream);
            PgpSecretKeyRingBundle pgpSec = CreatePgpSecretKeyRingBundle(inStream);
            PgpSecretKey key = null;

            // loop through the keyrings, and gets the signing key
            foreach (PgpSecretKeyRing keyring in pgpSec.GetKeyRings())
            {
                // looks into exactly the request file
                foreach (PgpSecretKey key_in_file in keyring.GetSecretKeys())
                {
                    if (key_in_file.IsSigningKey)
                    {
                        key = key_in_file;
                        break;
                    }
                }

                if (key != null)
                {
                    break;
                }
            }

            if (key == null)
            {
                throw new ArgumentException("Can't find signing key in key ring.");
            }

            return key;
        }
        
        /// <summary>
        /// Writes a literal data packet from any stream using the given name, length and time,
        /// copied in 64 KiB chunks. In the finally it closes the generator, the packet stream and
        /// the input stream, but leaves outputstream open for the caller to close.
        /// </summary>
        private void WriteFileToLiteralData(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, long fileLength, System.DateTime lastModified)
        {
            PgpLiteralDataGenerator dataGenerator = null;
            Stream pOut = null;
            try
            {
                dataGenerator = new PgpLiteralDataGenerator();
                pOut = dataGenerator.Open(outputstream, fileMode, fileName, fileLength, lastModified);

                byte[] buffer = new byte[65536];
                int len;


                while ((len = fileinputstream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pOut.Write(buffer, 0, len);
                }
            }
            finally
            {
                if (dataGenerator != null)
                    dataGenerator.Close();
                pOut.Close();
                fileinputstream.Close();
            }
        }
        
        
        /// <summary>
        /// Closes a stream if there is one and ignores IOException, so cleanup in a finally does
        /// not replace an exception already in flight; calling Dispose after Close has no further
        /// effect.
        /// </summary>
        private void closeStream(Stream s)
        {
            try
            {
                if (s != null)
                {
                    s.Close();
                    s.Dispose();
                }
            }
            catch (IOException)
            {   
            }
        }

    }
}
