namespace baa
{
    /// <summary>
    /// The same string table as global::ErrorMessages, under the name some callers use.
    /// </summary>
    internal class ErrorMessages : global::ErrorMessages
    {
    }
}
