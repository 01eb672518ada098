/*
 * Defines a path-keyed contract for reading a resource as bytes, text or a stream.
 */
namespace Dns.Interop;

public interface IResourceReader
{
    byte[] ReadBytes(string path);
    string ReadText(string path);
    System.IO.Stream OpenStream(string path);
}
