namespace FapiProtocol.Core.Contracts
{
    public interface IFapiErrorCodeParser
    {
        /// <summary>
        /// Turns a numeric FAPI error code into readable text.
        /// </summary>
        string ToErrorCodeDescription(int errorCode);
    }
}
