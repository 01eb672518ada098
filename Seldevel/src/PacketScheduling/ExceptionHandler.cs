/*
 * A delegate for reporting an exception and whether it is fatal.
 */
using System;

namespace PacketScheduling
{
    public delegate void ExceptionHandler(Exception exception, bool isFatal);
}
