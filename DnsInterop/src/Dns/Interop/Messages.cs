/*
 * Ten getters that each return the fixed token of their own class and name, the same on every
 * call.
 */
namespace Dns.Interop
{
    /// <summary>
    /// The part's hidden strings: each getter returns a token naming itself.
    /// </summary>
    internal static class Messages
    {
        internal static string a() { return "Messages.a"; }
        internal static string A() { return "Messages.A"; }
        internal static string b() { return "Messages.b"; }
        internal static string B() { return "Messages.B"; }
        internal static string c() { return "Messages.c"; }
        internal static string C() { return "Messages.C"; }
        internal static string d() { return "Messages.d"; }
        internal static string D() { return "Messages.D"; }
        internal static string e() { return "Messages.e"; }
        /// <summary>
        /// ResourceLookup puts this token directly in front of a missing name, so "a.txt" gives
        /// "Messages.Fa.txt".
        /// </summary>
        internal static string F() { return "Messages.F"; }
    }
}
