using System;
using System.IO;
using CalvoRia;

// Works in a folder of its own: VerifyFile writes the signed content there under its embedded name.
string folder = Path.Combine(Path.GetTempPath(), "calvoria-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
Directory.SetCurrentDirectory(folder);

KeyStore store = new KeyStore("my.keystore", "store password");
store.GenerateKeyPair(2048, "alice@example.com", "alice password");
store.ExportPublicKey("alice.asc", "alice@example.com", true);
store.ExportPrivateKey("alice.sec.asc", "alice@example.com", true);
Console.WriteLine("key store: " + Path.Combine(folder, "my.keystore"));

Directory.CreateDirectory("data");
File.WriteAllText("data/hello.txt", "Hello, OpenPGP!");

PGPLib pgp = new PGPLib();
pgp.EncryptFile("data/hello.txt", "alice.asc", "hello.txt.asc", true, true);
pgp.DecryptFile("hello.txt.asc", "alice.sec.asc", "alice password", "hello.decrypted.txt");
Console.WriteLine("decrypted: " + File.ReadAllText("hello.decrypted.txt"));

pgp.SignFile("data/hello.txt", "alice.sec.asc", "alice password", "hello.txt.sig.asc", true);
Console.WriteLine("verified: " + pgp.VerifyFile("hello.txt.sig.asc", "alice.asc"));
