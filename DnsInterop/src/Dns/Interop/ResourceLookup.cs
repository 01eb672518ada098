/*
 * Looks up a named resource first in the program's Resources folder and then among the assembly's
 * embedded resources, returning bytes, an open stream or text. The Read forms always require the
 * item, while the Get forms let the caller take null instead of an exception. The private
 * constructor makes the shared Instance the only object of this type.
 */
using ScreenResources;
using System;
using System.IO;

namespace Dns.Interop
{
    public class ResourceLookup : IResourceReader
    {
        private ResourceLookup()
        {
        }

        public byte[] ReadBytes(string name)
        {
            return this.GetBytes(name, true);
        }

        public byte[] GetBytes(string name, bool throwIfMissing)
        {
            // The FileResources reader is tried first, and Resources is only used when it returns null.
            byte[] bytes = FileResources.Reader.ReadBytes(name) ?? Resources.GetBytes(name, false);
            // Resources is called with throwIfMissing false so that its FileNotFoundException
            // never fires here. EnsureFound alone decides whether to throw, and it uses the same
            // rule for both sources.
            this.EnsureFound(throwIfMissing, bytes, name);
            return bytes;
        }

        public Stream OpenStream(string name)
        {
            return this.GetStream(name, true);
        }

        public Stream GetStream(string name, bool throwIfMissing)
        {
            // A returned stream is open, and the caller must dispose it.
            Stream stream = FileResources.Reader.OpenStream(name) ?? Resources.GetStream(name, false);
            this.EnsureFound(throwIfMissing, stream, name);
            return stream;
        }

        public string ReadText(string name)
        {
            return this.GetString(name, true);
        }

        public string GetString(string name, bool throwIfMissing)
        {
            string text = FileResources.Reader.ReadText(name) ?? Resources.GetString(name, false);
            this.EnsureFound(throwIfMissing, text, name);
            return text;
        }

        /// <summary>
        /// A missing item only throws when throwIfMissing is true; otherwise null is returned to
        /// the caller.
        /// </summary>
        private void EnsureFound(bool throwIfMissing, object value, string name)
        {
            if (throwIfMissing && value == null)
            {
                // The message is Messages.F() followed directly by the name.
                throw new Exception(Messages.F() + name);
            }
        }

        public static ResourceLookup Instance = new ResourceLookup();
    }
}
