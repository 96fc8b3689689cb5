namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when an image could not be retrieved.
    /// </summary>
    public sealed class ImageException : FapiException
    {
        public ImageException() : base("Failed to retrieve image.")
        {
        }
    }
}
