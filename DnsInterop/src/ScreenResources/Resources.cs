/*
 * Serves resources embedded in the assembly that declares this class, by manifest name, as a
 * stream, bytes or text. GetBytes and GetString both open the resource through GetStream, so they
 * follow its null and throw rules. Both also dispose the stream before they return.
 */
using System;
using System.IO;

namespace ScreenResources
{
    /// <summary>
    /// The resources embedded in this part's assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Stream GetStream(string name, bool throwIfMissing)
        {
            // A null or empty name yields null without asking the assembly.
            Stream stream = string.IsNullOrEmpty(name) ? null : typeof(Resources).Assembly.GetManifestResourceStream(name);
            if (stream == null && throwIfMissing) throw new FileNotFoundException(name);
            return stream;
        }

        internal static byte[] GetBytes(string name, bool throwIfMissing)
        {
            using (Stream stream = GetStream(name, throwIfMissing))
            {
                if (stream == null) return null;
                MemoryStream buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        internal static string GetString(string name, bool throwIfMissing)
        {
            using (Stream stream = GetStream(name, throwIfMissing))
            {
                return stream == null ? null : new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
