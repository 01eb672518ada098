/*
 * An exception type that adds no data of its own.
 */
using System;

namespace Seldevel.PacketGenerator
{
    public class PacketDroppedException : Exception
    {
    }
}
