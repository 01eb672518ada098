/*
 * An exception type in Dns.Interop that carries only a message.
 */
using System;

namespace Dns.Interop
{
    public class DnsException : Exception
    {
        public DnsException(string message) : base(message)
        {
        }
    }
}
