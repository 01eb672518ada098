/// <summary>
/// The kind of a Packaging.TraceEntry.
/// </summary>
public enum TraceEntryKind
{
}
