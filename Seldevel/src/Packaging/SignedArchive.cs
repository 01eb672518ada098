namespace Packaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.IO.Compression;
    using Seldevel.Utils;
    
    /// <summary>
    /// A zip archive decoded from bytes. When verification is on, a signature list is read from its
    /// signature entry and checked against each entry's content with the public key.
    /// </summary>
    public class SignedArchive
    {
        public string publicKey = ArchiveSigner.PublicKey;
        public Dictionary<string, MemoryStream> entryStreams;
        private ZipArchive archive;
        public bool isLoaded;
        public string sourceName;
        private bool verifySignatures = true;

        Dictionary<string, string> signatures = new Dictionary<string, string>();

        public SignedArchive()
        {
        }

        public SignedArchive(string name, byte[] data, bool verify = true)
        {
            verifySignatures = verify;
            Load(name, data);
        }

        /// <summary>
        /// Decoding, opening and reading the signatures run in this order. Any failure is rethrown
        /// with the source name, and the inner exception is kept.
        /// </summary>
        public void Load(string name, byte[] data)
        {
            try
            {
                sourceName = name;
                byte[] decoded = global::A.ArchiveCipher.Decode(data, ErrorMessages.BZ());
                if (decoded == null) throw new Exception(ErrorMessages.Bz() + sourceName);
                MemoryStream stream = new MemoryStream(decoded);
                archive = new ZipArchive(stream);
                // This throws if the archive has no signature entry, and then isLoaded stays
                // false.
                if (verifySignatures) LoadSignatures();
                isLoaded = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ErrorMessages.bA() + sourceName + ErrorMessages.l() + ex.Message, ex);
            }
        }

        public void UseArchive(ZipArchive zip)
        {
            archive = zip;
            if (verifySignatures) LoadSignatures();
            isLoaded = true;
        }

        public void UseStream(Stream stream, bool leaveOpen = true)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
            if (verifySignatures) LoadSignatures();
            isLoaded = true;
        }

        /// <summary>
        /// Every entry except the signature file must be listed once and must pass its check. Every
        /// listed name must also match an entry. A repeated entry name fails because its listing
        /// has already been removed. With verification off, the list is empty, so any ordinary
        /// entry fails.
        /// </summary>
        public bool VerifyEntries()
        {
            var remaining = new Dictionary<string, string>(signatures);

            for (int index = 0; index < archive.Entries.Count; index++)
            {
                var entry = archive.Entries[index];

                if (entry.FullName.Equals(ErrorMessages.ba())) continue;

                if (remaining.Remove(entry.FullName) == false)
                {
                    return false;
                }
                using (MemoryStream buffer = new MemoryStream())
                {                    
                    using (Stream entryStream = archive.Entries[index].Open()) entryStream.CopyTo(buffer);
                    byte[] content = buffer.ToArray();
                    if (!VerifyEntry(entry.FullName, content))
                    {
                        return false;
                    }
                }
            }

            return remaining.Count == 0;
        }

        private void LoadSignatures()
        {
            signatures.Clear();
            Stream stream = OpenEntry(ErrorMessages.ba());
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    // The line is split at the first '=', so base64 padding at the end of a
                    // signature is kept. Lines with no '=', or that start with one, are skipped.
                    if (separator > 0)
                    {
                        string entryName = line.Substring(0, separator);
                        string signature = line.Substring(separator + 1);
                        // A name listed twice throws here.
                        signatures.Add(entryName, signature);
                    }
                }
            }
        }
        
        private bool VerifyEntry(string entryName, byte[] content)
        {
            string signature;
            if (signatures.TryGetValue(entryName, out signature))
            {
                // Signature text that is not valid base64 throws here instead of returning false.
                byte[] signatureBytes = Convert.FromBase64String(signature);
                return RSAPublicKeyUtil.Verify(content, signatureBytes, publicKey, null);
            }
            else return false;
        }

        public void Close()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
            isLoaded = false;
        }

        /// <summary>
        /// A leading prefix built from the source name is removed, compared without case, before
        /// the lookup. Verification failure throws ArchiveException.
        /// </summary>
        public byte[] ReadVerified(string entryName)
        {
            string upperName = entryName.ToUpper();
            string prefix = ErrorMessages.bB() + sourceName.ToUpper() + ErrorMessages.bb();
            if (upperName.StartsWith(prefix)) entryName = entryName.Substring(prefix.Length);
            using (var stream = OpenEntry(entryName))
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    if (stream.CanSeek) stream.Position = 0;
                    stream.CopyTo(buffer);
                    byte[] content = buffer.ToArray();
                    if (verifySignatures && !VerifyEntry(entryName, content)) throw new ArchiveException(ErrorMessages.bC() + entryName);
                    return content;
                }

            }
        }

        public Stream OpenEntry(string entryName)
        {
            if (archive == null) throw new Exception(ErrorMessages.bc());
            ZipArchiveEntry entry = archive.GetEntry(entryName);
            if (entry == null) throw new Exception(ErrorMessages.bD() + entryName);
            return entry.Open();
        }
    }

    /// <summary>
    /// Replaces the separator before encoding, so zip entry names written with this encoding use
    /// the replacement.
    /// </summary>
    class ForwardSlashUtf8Encoding : UTF8Encoding
    {
        public ForwardSlashUtf8Encoding() { }

        public override byte[] GetBytes(string text)
        {
            text = text.Replace(ErrorMessages.bd(), ErrorMessages.bb());
            return base.GetBytes(text);
        }
    }

    public class ArchiveSigner
    {
        public const string StormNote = "Maybe it was a lighting storm, static from the rug, or just too late at night to be working.";
        public static string PublicKey = ErrorMessages.bI();
        public const string SignatureFileName = "Signature.txt";
        public static string PrivateKey = null;        

        /// <summary>
        /// The signature file is written into the directory first, so it is packed into the archive
        /// with the other files. The zip is built in a temp file and then encoded into the target.
        /// </summary>
        public static void SignDirectory(string directory, string targetFile)
        {
            WriteSignatures(directory);
            File.Delete(targetFile);
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ErrorMessages.bE());
            ZipFile.CreateFromDirectory(directory, tempFile, CompressionLevel.Optimal, false, new ForwardSlashUtf8Encoding());
            global::A.ArchiveCipher.EncodeFile(tempFile, targetFile, ErrorMessages.BZ());
            File.Delete(tempFile);
        }

        /// <summary>
        /// Signatures are only written when a private key is set. The signature file is then
        /// deleted from the directory after packing.
        /// </summary>
        public static byte[] PackDirectory(string directory, bool encode = true)
        {
            if (PrivateKey != null) WriteSignatures(directory);
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    D.ZipDirectory.AddFiles(zip, directory, null);
                    // The archive has to be disposed before ToArray so the zip's central directory
                    // is in the stream. The stream stays usable because leaveOpen is true.
                    zip.Dispose();
                    byte[] packed = stream.ToArray();
                    string signatureFile = Path.Combine(directory, ErrorMessages.ba());
                    File.Delete(signatureFile);
                    if (encode)
                    {
                        return global::A.ArchiveCipher.Encode(packed, ErrorMessages.BZ());
                    }
                    else
                    {
                        return packed;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one line per file, made of the relative URI path, a separator and a base64
        /// signature.
        /// </summary>
        private static void WriteSignatures(string directory)
        {
            char separator = Path.DirectorySeparatorChar;
            // The trailing separator makes MakeRelativeUri give paths below the root, instead of
            // paths relative to its parent.
            Uri rootUri = new Uri(directory + separator.ToString(), UriKind.Absolute);
            string signatureFile = Path.Combine(directory, ErrorMessages.ba());
            // The old signature file is deleted first so it is not enumerated and signed itself.
            File.Delete(signatureFile);
            IEnumerable<string> files = Directory.EnumerateFiles(directory, ErrorMessages.be(), SearchOption.AllDirectories);
            List<string> lines = new List<string>();
            foreach (string file in files)
            {
                Uri fileUri = new Uri(file, UriKind.Absolute);
                string relativePath = rootUri.MakeRelativeUri(fileUri).ToString();
                byte[] content = File.ReadAllBytes(file);
                string signature = RSAPublicKeyUtil.Sign(content, PrivateKey, null);
                relativePath = relativePath.Replace(ErrorMessages.bd(), ErrorMessages.bb());
                lines.Add(relativePath + ErrorMessages.bh() + signature);
            }
            File.WriteAllLines(signatureFile, lines.ToArray());
        }
    }

    public class ArchiveException : Exception
    {
        public ArchiveException(string message) : base(message) { }
    }

    public class TraceEntry
    {
        public int offset;
        public int width;
        public int height;
        public int depth;
        public TraceEntryKind kind;
        public string label;
        public int flags;

        public TraceEntry() { }
    }

    public class EntriesEventArgs : EventArgs
    {
        public string archiveName;
        public List<TraceEntry> entries;
        public string description;

        public EntriesEventArgs() { }
    }

    public class EntryContentEventArgs : EventArgs
    {
        public string entryName;
        public byte[] content;

        public EntryContentEventArgs() { }
    }

    public class SignedEntryEventArgs : EventArgs
    {
        public string name;
        public byte[] data;
        public bool isSigned;

        public SignedEntryEventArgs() { }
    }
}
