/*
 * An exception type that carries only a message.
 */
using System;

namespace App.Exceptions
{
    public class SentinelUnavailableException : Exception
    {
        public SentinelUnavailableException(string message) : base(message)
        {
        }
    }
}
