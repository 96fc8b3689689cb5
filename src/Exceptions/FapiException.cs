using RENBEVIA.Foundation.General;

namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Common base, so one catch covers every FAPI error, including coding errors.
    /// </summary>
    public abstract class FapiException : AppBaseException
    {
        protected FapiException(string message) : base(message)
        {
        }
    }
}
