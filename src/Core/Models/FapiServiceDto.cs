using System;
using System.Collections.Generic;

namespace FapiProtocol.Core.Models
{
    public class FapiServiceDto
    {
        public FapiServiceDto(string name, int serviceId, Version version)
        {
            Name = name;
            // Unchecked by default, so a negative id wraps, e.g. -1 becomes 4294967295.
            ServiceId = (uint)serviceId;
            Version = version;
        }

        public int MajorVersion => Version.Major;
        public int MinorVersion => Version.Minor;
        public string Name { get; }
        public uint ServiceId { get; }
        public Version Version { get; }

        /// <summary>
        /// Name is ignored, and Version is compared by value through its equality operator, so the
        /// same id and version are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var dto = obj as FapiServiceDto;
            return dto != null &&
                ServiceId == dto.ServiceId &&
                Version == dto.Version;
        }

        /// <summary>
        /// Major and minor come from Version, so the hash stays consistent with Equals, which also
        /// leaves out Name.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1929972054;
            hashCode = hashCode * -1521134295 + EqualityComparer<Version>.Default.GetHashCode(Version);
            hashCode = hashCode * -1521134295 + ServiceId.GetHashCode();
            hashCode = hashCode * -1521134295 + MajorVersion.GetHashCode();
            hashCode = hashCode * -1521134295 + MinorVersion.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return $"Name: {Name}; Id: {ServiceId}; Version: {Version}";
        }
    }
}
