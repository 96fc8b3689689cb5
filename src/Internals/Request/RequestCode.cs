namespace FapiProtocol.Core.Internals.Request
{
    /// <summary>
    /// Values are implicit (0 to 3), so reordering changes them.
    /// </summary>
    internal enum RequestCode
    {
        CreateSession,
        CloseSession,
        ProgrammingRequest,
        ProgrammingRequestFrag
    }
}
