/// <summary>
/// The program's hidden strings. Each getter returns a token naming itself, except where the
/// comment says what outside the table fixes the value.
/// </summary>
internal class ErrorMessages
{
    /// <summary>
    /// Every plain getter here returns a fixed string made of the class name, a dot and its own
    /// name. This F is separate from Messages.F in Dns.Interop, which is the one ResourceLookup
    /// uses.
    /// </summary>
    internal static string F() { return "ErrorMessages.F"; }
    internal static string Bx() { return "ErrorMessages.Bx"; }
    /// <summary>
    /// BY and By are distinct members, as are BZ and Bz, bA and ba, and the other case pairs below.
    /// C# names are case-sensitive, so a call must match the case exactly.
    /// </summary>
    internal static string BY() { return "ErrorMessages.BY"; }
    internal static string By() { return "ErrorMessages.By"; }
    internal static string BZ() { return "ErrorMessages.BZ"; }
    internal static string Bz() { return "ErrorMessages.Bz"; }
    internal static string bA() { return "ErrorMessages.bA"; }
    internal static string l() { return "ErrorMessages.l"; }
    internal static string ba() { return "ErrorMessages.ba"; }
    internal static string bB() { return "ErrorMessages.bB"; }
    internal static string bb() { return "ErrorMessages.bb"; }
    internal static string bC() { return "ErrorMessages.bC"; }
    internal static string bc() { return "ErrorMessages.bc"; }
    internal static string bD() { return "ErrorMessages.bD"; }
    internal static string bd() { return "ErrorMessages.bd"; }
    internal static string bI() { return "ErrorMessages.bI"; }
    internal static string bE() { return "ErrorMessages.bE"; }
    // A file-system pattern: Directory.EnumerateFiles must list every file of the folder.
    internal static string be() { return "*"; }
    // The separator LoadSignatures splits each signature line on, with the literal '='.
    internal static string bh() { return "="; }
    /// <summary>
    /// From here on, the getters again return their own name tokens; only be and bh above return
    /// other text.
    /// </summary>
    internal static string In() { return "ErrorMessages.In"; }
    internal static string IO() { return "ErrorMessages.IO"; }
    internal static string Io() { return "ErrorMessages.Io"; }
    internal static string GW() { return "ErrorMessages.GW"; }
    internal static string Pl() { return "ErrorMessages.Pl"; }
    internal static string PM() { return "ErrorMessages.PM"; }
    internal static string Pm() { return "ErrorMessages.Pm"; }
    internal static string PN() { return "ErrorMessages.PN"; }
    internal static string qr() { return "ErrorMessages.qr"; }
    internal static string qS() { return "ErrorMessages.qS"; }
    internal static string qs() { return "ErrorMessages.qs"; }
    internal static string cs() { return "ErrorMessages.cs"; }
    internal static string cT() { return "ErrorMessages.cT"; }
    internal static string ct() { return "ErrorMessages.ct"; }
    internal static string cU() { return "ErrorMessages.cU"; }
    internal static string cu() { return "ErrorMessages.cu"; }
    internal static string cV() { return "ErrorMessages.cV"; }
    internal static string cv() { return "ErrorMessages.cv"; }
    internal static string PL() { return "ErrorMessages.PL"; }
    internal static string Qh() { return "ErrorMessages.Qh"; }
    internal static string Qi() { return "ErrorMessages.Qi"; }
    internal static string QI() { return "ErrorMessages.QI"; }
    /// <summary>
    /// These entries are read-only expression-bodied properties rather than methods, so callers
    /// read them without parentheses, and each read yields the same literal.
    /// </summary>
    internal static string NewLineMessage => "ErrorMessages.NewLineMessage";
    internal static string PlatformSessionIDSpace => "ErrorMessages.PlatformSessionIDSpace";
    /// <summary>
    /// The name keeps the spelling NUll, and the token repeats it, so any search for this entry
    /// must match that spelling.
    /// </summary>
    internal static string SessionSyncStateDataIsNUll => "ErrorMessages.SessionSyncStateDataIsNUll";
    internal static string NetSyncStateStateDataIsNull => "ErrorMessages.NetSyncStateStateDataIsNull";
    internal static string NetSyncStatePushErrorException => "ErrorMessages.NetSyncStatePushErrorException";
    /// <summary>
    /// The prefix and suffix are two separate tokens, and whatever a caller places between them is
    /// not part of this table.
    /// </summary>
    internal static string SentinelNotConnectedPrefix => "ErrorMessages.SentinelNotConnectedPrefix";
    internal static string SentinelNotConnectedSuffix => "ErrorMessages.SentinelNotConnectedSuffix";
}
