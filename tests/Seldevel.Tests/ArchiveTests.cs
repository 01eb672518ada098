/*
 * Checks the signed archive format by packing a small folder with a fresh RSA key pair and reading
 * it back. The constructor writes three files, one of them in a subfolder, and sets the key pair
 * as PEM text on the static ArchiveSigner. Dispose clears the private key and deletes the folder.
 * The tests edit packed zips in memory to show that a changed entry, a different public key, a
 * repeated entry or a missing signature is refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Packaging;
using Xunit;

namespace Seldevel.Tests
{
    public class ArchiveTests : IDisposable
    {
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;
        private readonly RSA keys = RSA.Create(2048);

        public ArchiveTests()
        {
            File.WriteAllText(Path.Combine(directory, "route.txt"), "hop 1 = 127.0.0.1");
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "second entry");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(directory, "hops")).FullName, "2.txt"), "10.0.0.1");
            // The private key is PKCS#8 and the public key is SubjectPublicKeyInfo, both as PEM;
            // because they are static, they apply to every archive packed or loaded while they are
            // set.
            ArchiveSigner.PrivateKey = keys.ExportPkcs8PrivateKeyPem();
            ArchiveSigner.PublicKey = keys.ExportSubjectPublicKeyInfoPem();
        }

        public void Dispose()
        {
            // Only the private key is cleared; the next test's constructor sets both keys again
            // before anything is packed.
            ArchiveSigner.PrivateKey = null;
            Directory.Delete(directory, true);
        }

        [Fact]
        public void SignedFolderLoadsVerifiesAndReads()
        {
            // A GUID name keeps concurrent runs from writing to the same temporary file.
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pack");
            ArchiveSigner.SignDirectory(directory, target);
            SignedArchive archive = new SignedArchive("pack", File.ReadAllBytes(target));
            File.Delete(target);

            Assert.True(archive.isLoaded);
            Assert.True(archive.VerifyEntries());
            Assert.Equal("hop 1 = 127.0.0.1", Encoding.UTF8.GetString(archive.ReadVerified("route.txt")));
            Assert.Equal("second entry", new StreamReader(archive.OpenEntry("notes.txt")).ReadToEnd());
            // Entries in the subfolder are addressed with a forward slash.
            Assert.Equal("10.0.0.1", Encoding.UTF8.GetString(archive.ReadVerified("hops/2.txt")));
        }

        [Fact]
        public void TamperedEntryOrOtherKeyFails()
        {
            byte[] packed = ArchiveSigner.PackDirectory(directory, false);
            MemoryStream stream = new MemoryStream();
            stream.Write(packed);
            // The stream is left open so the edited bytes can still be loaded after the zip is
            // disposed; the entry is replaced with new text while the signature stays as packed.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                zip.GetEntry("route.txt").Delete();
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("route.txt").Open())) writer.Write("hop 1 = 10.0.0.1");
            }
            SignedArchive tampered = new SignedArchive();
            tampered.sourceName = "pack";
            tampered.UseStream(stream);
            Assert.False(tampered.VerifyEntries());
            // ReadVerified throws for an entry that fails its check rather than returning its
            // bytes.
            Assert.Throws<ArchiveException>(() => tampered.ReadVerified("route.txt"));

            SignedArchive otherKey = new SignedArchive("pack", ArchiveSigner.PackDirectory(directory));
            // Replacing the public key after loading makes verification fail even though the
            // archive bytes are unchanged.
            otherKey.publicKey = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();
            Assert.False(otherKey.VerifyEntries());
        }

        [Fact]
        public void RepeatedEntryFails()
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(ArchiveSigner.PackDirectory(directory, false));
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                // The added entry repeats an existing name with identical content, so the failure
                // comes from the repetition alone.
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("notes.txt").Open())) writer.Write("second entry");
            }
            SignedArchive archive = new SignedArchive();
            archive.UseStream(stream);
            Assert.False(archive.VerifyEntries());
        }

        [Fact]
        public void MissingSignatureFileOrWrongEncodingFailsToLoad()
        {
            ArchiveSigner.PrivateKey = null;
            byte[] unsigned = ArchiveSigner.PackDirectory(directory);
            // With no private key the pack is unsigned; loading it by default throws an exception
            // whose message names the source and which wraps the cause.
            Exception missing = Assert.Throws<Exception>(() => new SignedArchive("unsigned", unsigned));
            Assert.Contains("unsigned", missing.Message);
            Assert.NotNull(missing.InnerException);

            // A false third argument lets the unsigned archive load. Bytes packed with false as
            // the second argument are still refused by this constructor, although UseStream
            // accepts them in the other tests.
            Assert.Throws<Exception>(() => new SignedArchive("plain", ArchiveSigner.PackDirectory(directory, false), false));
            Assert.True(new SignedArchive("unchecked", unsigned, false).isLoaded);
        }
    }
}
