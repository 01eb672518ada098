/*
 * Reads resources as files from the Resources folder under AppContext.BaseDirectory, treating each
 * name as a path relative to that folder. Every read returns null when the file does not exist
 * rather than throwing, and that null is what lets ResourceLookup fall back to embedded resources.
 */
using System;
using System.IO;
using Dns.Interop;

/// <summary>
/// The resources kept as files in the Resources folder beside the program.
/// </summary>
internal static class FileResources
{
    /// <summary>
    /// The folder path is fixed once, when this class is first used.
    /// </summary>
    internal static readonly IResourceReader Reader = new FolderResources(Path.Combine(AppContext.BaseDirectory, "Resources"));

    private class FolderResources : IResourceReader
    {
        private readonly string folder;

        public FolderResources(string folder)
        {
            this.folder = folder;
        }

        private string Find(string path)
        {
            string file = Path.Combine(this.folder, path);
            return File.Exists(file) ? file : null;
        }

        public byte[] ReadBytes(string path)
        {
            string file = this.Find(path);
            return file == null ? null : File.ReadAllBytes(file);
        }

        public string ReadText(string path)
        {
            string file = this.Find(path);
            return file == null ? null : File.ReadAllText(file);
        }

        public Stream OpenStream(string path)
        {
            string file = this.Find(path);
            // The open FileStream belongs to the caller, who must dispose it.
            return file == null ? null : File.OpenRead(file);
        }
    }
}
