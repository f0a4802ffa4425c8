using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Xunit;

// DecryptFile with no output name and VerifyFile write into the current folder, which the fixture sets.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoRia.Tests
{
    // Key pairs for alice and bob, generated once by a KeyStore in a temporary current folder.
    public class KeysFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public KeysFixture()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            KeyStore store = new KeyStore("keys.store", "storepw");
            store.GenerateKeyPair(1024, "alice", "alicepw");
            store.GenerateKeyPair(1024, "bob", "bobpw");
            foreach (string user in new[] { "alice", "bob" })
            {
                store.ExportPublicKey(user + ".pub", user, true);
                store.ExportPrivateKey(user + ".sec", user, false);
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }

    public class PgpTests : IClassFixture<KeysFixture>
    {
        private readonly PGPLib pgp = new PGPLib();

        public PgpTests(KeysFixture keys)
        {
            Directory.SetCurrentDirectory(keys.Folder);
        }

        // The data sits in a subfolder, so output written under its embedded name lands beside the keys.
        private static string WriteData(string name, string text)
        {
            Directory.CreateDirectory("in");
            string path = Path.Combine("in", name);
            File.WriteAllText(path, text);
            return path;
        }

        private static PgpPublicKey MasterKey(string publicKeyFile)
        {
            using (Stream s = File.OpenRead(publicKeyFile))
            {
                return new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(s)).GetPublicKey();
            }
        }

        // Writes "hello" encrypted to the given keys in order, with bob's signature before the data when asked.
        private static void WriteMessage(string file, bool signedByBob, params string[] recipients)
        {
            PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, true, new SecureRandom());
            foreach (string recipient in recipients)
            {
                encGen.AddMethod(MasterKey(recipient));
            }
            byte[] data = Encoding.ASCII.GetBytes("hello");
            using (Stream output = File.Create(file))
            using (Stream encrypted = encGen.Open(output, new byte[4096]))
            using (Stream compressed = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(encrypted))
            {
                if (signedByBob)
                {
                    PgpSecretKey bob = new PgpSecretKeyRing(File.ReadAllBytes("bob.sec")).GetSecretKey();
                    PgpSignatureGenerator sigGen = new PgpSignatureGenerator(bob.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
                    sigGen.InitSign(PgpSignature.BinaryDocument, bob.ExtractPrivateKey("bobpw".ToCharArray()));
                    sigGen.Update(data);
                    sigGen.Generate().Encode(compressed);
                }
                using (Stream literal = new PgpLiteralDataGenerator().Open(compressed, PgpLiteralData.Binary, "hello.txt", data.Length, DateTime.Now))
                {
                    literal.Write(data, 0, data.Length);
                }
            }
        }

        [Fact]
        public void StoreIsSavedWithBackupOfThePreviousStateAndRefusesAWrongPassword()
        {
            new KeyStore("backup.store", "pw").GenerateKeyPair(1024, "first", "k1");
            new KeyStore("backup.store", "pw").GenerateKeyPair(1024, "second", "k2");

            Assert.True(new KeyStore("backup.store", "pw").ContainsKey("second"));
            KeyStore before = new KeyStore("backup.store.bak", "pw");
            Assert.True(before.ContainsKey("first"));
            Assert.False(before.ContainsKey("second"));
            Assert.ThrowsAny<PgpException>(() => new KeyStore("backup.store", "wrong"));
        }

        [Fact]
        public void ExportsPublicAndPrivateKeysByUserIdOrKeyIdArmoredOrBinary()
        {
            KeyStore store = new KeyStore("keys.store", "storepw");
            long aliceId = MasterKey("alice.pub").KeyId;
            store.ExportPublicKey("byid.pub", aliceId, false);
            Assert.Equal(aliceId, MasterKey("byid.pub").KeyId);

            store.ExportPublicKey("byid.asc", aliceId, true);
            store.ExportPrivateKey("alice.asc", "alice", true);
            store.ExportPrivateKey("byid.sec", aliceId, false);
            // Opened without sharing, which fails while an export still holds the file.
            new FileStream("byid.asc", FileMode.Open, FileAccess.Read, FileShare.None).Close();
            foreach (string file in new[] { "alice.asc", "byid.sec" })
            {
                using (Stream s = PgpUtilities.GetDecoderStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)))
                {
                    PgpSecretKey key = new PgpSecretKeyRing(s).GetSecretKey();
                    Assert.Equal(aliceId, key.KeyId);
                    Assert.NotNull(key.ExtractPrivateKey("alicepw".ToCharArray()));
                }
            }
            Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK-----", File.ReadAllText("alice.asc"));
        }

        [Fact]
        public void ExportRefusesUnknownAndAmbiguousKeys()
        {
            KeyStore store = new KeyStore("keys.store", "storepw");
            Assert.False(store.ContainsKey("carol"));
            Assert.Contains("no key found for userID", Assert.Throws<PgpException>(() => store.ExportPublicKey("x", "carol", true)).Message);
            Assert.Contains("no key found matching keyID", Assert.Throws<PgpException>(() => store.ExportPrivateKey("x", 42L, true)).Message);

            KeyStore twice = new KeyStore("twice.store", "pw");
            twice.GenerateKeyPair(1024, "same", "a");
            twice.GenerateKeyPair(1024, "same", "b");
            Assert.Equal("too many matches", Assert.Throws<PgpException>(() => twice.ExportPublicKey("x", "same", true)).Message);
            Assert.Equal("too many matches", Assert.Throws<PgpException>(() => twice.ExportPrivateKey("x", "same", true)).Message);
        }

        [Fact]
        public void EncryptedFileDecryptsToTheOriginal()
        {
            string data = WriteData("plain.txt", "attack at dawn");
            pgp.EncryptFile(data, "bob.pub", "plain.asc", true, true);
            Assert.Equal("plain.txt", pgp.DecryptFile("plain.asc", "bob.sec", "bobpw", null));
            Assert.Equal("attack at dawn", File.ReadAllText("plain.txt"));

            pgp.EncryptFile(data, File.OpenRead("bob.pub"), "plain.pgp", false, false);
            pgp.DecryptFile("plain.pgp", File.OpenRead("bob.sec"), "bobpw", "out.txt");
            Assert.Equal("attack at dawn", File.ReadAllText("out.txt"));

            WriteMessage("two-keys.pgp", false, "bob.pub", "alice.pub");
            pgp.DecryptFile("two-keys.pgp", "alice.sec", "alicepw", "two-keys.txt");
            Assert.Equal("hello", File.ReadAllText("two-keys.txt"));
        }

        [Fact]
        public void DecryptRefusesAnotherKeyAndAWrongPassword()
        {
            pgp.EncryptFile(WriteData("for-bob.txt", "secret"), "bob.pub", "for-bob.pgp", false, true);
            Assert.Equal("secret key for message not found.",
                Assert.Throws<ArgumentException>(() => pgp.DecryptFile("for-bob.pgp", "alice.sec", "alicepw", "x")).Message);
            Assert.ThrowsAny<PgpException>(() => pgp.DecryptFile("for-bob.pgp", "bob.sec", "wrong", "x"));

            byte[] damaged = File.ReadAllBytes("for-bob.pgp");
            damaged[damaged.Length - 1] ^= 1;
            File.WriteAllBytes("damaged.pgp", damaged);
            Assert.Equal("message failed integrity check",
                Assert.Throws<PgpException>(() => pgp.DecryptFile("damaged.pgp", "bob.sec", "bobpw", "x")).Message);
        }

        [Fact]
        public void EncryptedStringKeepsNonAsciiText()
        {
            string text = "héllo wörld €";
            File.WriteAllText("string.asc", pgp.EncryptString(text, File.ReadAllText("alice.pub")));
            pgp.DecryptFile("string.asc", "alice.sec", "alicepw", "string.txt");
            Assert.Equal(text, File.ReadAllText("string.txt"));
            using (Stream s = PgpUtilities.GetDecoderStream(File.OpenRead("string.asc")))
            {
                PgpEncryptedDataList list = (PgpEncryptedDataList)new PgpObjectFactory(s).NextPgpObject();
                Assert.True(((PgpPublicKeyEncryptedData)list[0]).IsIntegrityProtected());
            }

            File.WriteAllText("string2.asc", pgp.EncryptString(text, new FileInfo("alice.pub")));
            pgp.DecryptFile("string2.asc", "alice.sec", "alicepw", "string2.txt");
            Assert.Equal(text, File.ReadAllText("string2.txt"));
        }

        [Fact]
        public void SignedFileVerifiesAndWritesItsContent()
        {
            pgp.SignFile(WriteData("signed.txt", "signed words"), "alice.sec", "alicepw", "signed.asc", true);
            Assert.True(pgp.VerifyFile("signed.asc", "alice.pub"));
            Assert.Equal("signed words", File.ReadAllText("signed.txt"));

            using (Stream output = File.Create("signed.pgp"))
            {
                pgp.SignFile(Path.Combine("in", "signed.txt"), File.OpenRead("alice.sec"), "alicepw", output, false);
            }
            using (Stream signedFile = File.OpenRead("signed.pgp"), key = File.OpenRead("alice.pub"))
            {
                Assert.True(pgp.VerifyStream(signedFile, key));
            }
        }

        [Fact]
        public void SignedAndEncryptedFileDecrypts()
        {
            string data = WriteData("both.txt", "both at once");
            File.WriteAllBytes("both.pgp", new byte[100000]);
            Assert.ThrowsAny<PgpException>(() => pgp.SignAndEncryptFile(data, "alice.sec", "wrong", "bob.pub", "both.pgp", false, true));
            pgp.SignAndEncryptFile(data, "alice.sec", "alicepw", "bob.pub", "both.pgp", false, true);
            Assert.True(new FileInfo("both.pgp").Length < 100000);
            Assert.Equal("both.txt", pgp.DecryptFile("both.pgp", "bob.sec", "bobpw", null));
            Assert.Equal("both at once", File.ReadAllText("both.txt"));
        }

        [Fact]
        public void DecryptAndVerifyChecksTheSigner()
        {
            pgp.SignAndEncryptFile(WriteData("checked.txt", "from alice"), "alice.sec", "alicepw", "bob.pub", "checked.asc", true, true);
            Assert.True(pgp.DecryptAndVerifyFile("checked.asc", "bob.sec", "bobpw", "alice.pub", "checked.out"));
            Assert.Equal("from alice", File.ReadAllText("checked.out"));

            Assert.Equal("Message not Signed with this Public Key!",
                Assert.Throws<SignatureException>(() => pgp.DecryptAndVerifyFile("checked.asc", "bob.sec", "bobpw", "bob.pub", "x")).Message);

            pgp.EncryptFile(Path.Combine("in", "checked.txt"), "bob.pub", "unsigned.pgp", false, true);
            Assert.Throws<SignatureException>(() => pgp.DecryptAndVerifyFile("unsigned.pgp", "bob.sec", "bobpw", "alice.pub", "x"));

            // A signature packet placed before the data, not announced by a one-pass header.
            WriteMessage("sig-first.pgp", true, "alice.pub");
            Assert.True(pgp.DecryptAndVerifyFile("sig-first.pgp", "alice.sec", "alicepw", "bob.pub", "sig-first.txt"));
            Assert.Equal("hello", File.ReadAllText("sig-first.txt"));
            Assert.Throws<SignatureException>(() => pgp.DecryptAndVerifyFile("sig-first.pgp", "alice.sec", "alicepw", "alice.pub", "x"));
            Assert.Equal("hello.txt", pgp.DecryptFile("sig-first.pgp", "alice.sec", "alicepw", null));
        }
    }
}
