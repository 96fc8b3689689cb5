namespace FapiProtocol.Core.Internals.Accessory
{
    /// <summary>
    /// Cause codes for CodingException. Values are implicit, so reordering changes them.
    /// </summary>
    internal enum ErrorCode
    {
        InvalidEncodedFileFormat,
        UnknownCodingScheme,
        InputImageTooSmall,
        InvalidMessageLength,
        NonExistentInputFile,
        InvalidCustomScheme
    }
}
