/*
 * Computes the 32-bit FNV-1a hash of a string by XORing each UTF-16 char into the hash, then
 * multiplying by the FNV prime.
 */
using System;

namespace Configuration
{
    internal sealed class Fnv1aHash
    {
        internal static UInt32 ComputeHash(String text)
        {
            UInt32 hash = default(UInt32);
            // Null yields 0, while an empty string yields the offset basis.
            if (text != null)
            {
                hash = 2166136261u;
                for (int i = 0; i < text.Length; i++)
                {
                    hash = (text[i] ^ hash) * 16777619u;
                }
            }
            return hash;
        }
    }
}
