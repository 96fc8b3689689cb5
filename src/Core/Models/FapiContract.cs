using FapiProtocol.Core.Contracts;
using System;

namespace FapiProtocol.Core.Models
{
    internal class FapiContract : IFapiContract
    {
        /// <summary>
        /// Build and Revision of the resulting Version are -1, since only major and minor are
        /// given.
        /// </summary>
        public FapiContract(int id, int majorVersion, int minorVersion)
        {
            Id = id;
            Version = new Version(majorVersion, minorVersion);
        }

        public int Id { get; }
        public Version Version { get; }
    }
}
