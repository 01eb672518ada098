/*
 * Sorted collection of SampleEntry items, keyed by their DateTime timestamp.
 */
using System;

namespace Configuration
{
    internal class SampleEntryCollection : c.SortedCollectionBase<DateTime, SampleEntry>
    {
    }
}
