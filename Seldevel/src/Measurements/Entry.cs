/*
 * Plain data holder pairing a title and category with an active flag.
 */
using Measurements;
using AlertLogs;

namespace Measurements
{
    public class Entry
    {
        public string Title;
        public Category Category;
        public bool IsActive;
    }
}
