namespace Failures
{
    public enum ReadMode
    {
        /// <summary>
        /// Zero value, so a default or uninitialised ReadMode is Unset rather than a source.
        /// </summary>
        Unset = 0,
        Primary = 1,
        Secondary = 2,
    }
}
