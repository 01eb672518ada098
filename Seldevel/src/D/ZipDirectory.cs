using System;
using System.IO;
using System.IO.Compression;

namespace D
{
    internal static class ZipDirectory
    {
        /// <summary>
        /// Adds every file below the directory to the zip under its relative path ('/' separated);
        /// a filter, when given, picks the files by full path.
        /// </summary>
        internal static void AddFiles(ZipArchive zip, string directory, Func<string, bool> filter)
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (filter != null && !filter(file)) continue;
                string entryName = Path.GetRelativePath(directory, file).Replace(Path.DirectorySeparatorChar, '/');
                zip.CreateEntryFromFile(file, entryName);
            }
        }
    }
}
