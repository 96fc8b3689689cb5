namespace FapiProtocol.Core.Internals.Accessory
{
    internal interface IFapiAccessoryArgsFactory
    {
        /// <summary>
        /// Builds the args handed to an accessory service when it starts.
        /// </summary>
        FapiServiceInitializationArgs CreateFapiAccessoryInitializationArgs();
    }
}
