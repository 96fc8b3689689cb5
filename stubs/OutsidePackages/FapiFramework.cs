// Stand-in for the outside package DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts: a FAPI request is
// a set of slots, each a list of command words [service, value id, mode, value] with a 4-byte answer each.
using System.Collections.Generic;

namespace DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts
{
    public interface IFapiRequestData
    {
        int? ErrorCode { get; }
    }

    public class FapiRequest
    {
        public Dictionary<int, FapiRequestDataSet> Data { get; } = new Dictionary<int, FapiRequestDataSet>();
    }

    public class FapiRequestDataSet
    {
        public List<IFapiRequestData> Data { get; } = new List<IFapiRequestData>();
    }

    public class FapiRequestIdentity
    {
        public FapiRequestIdentity(byte service, byte identifier, byte mode)
        {
            Service = service;
            Identifier = identifier;
            Mode = mode;
        }

        public byte Service { get; }
        public byte Identifier { get; }
        public byte Mode { get; }
    }

    public class FapiRequestData : IFapiRequestData
    {
        public FapiRequestData(FapiRequestIdentity identity, byte value)
        {
            Identity = identity;
            RequestStream = new[] { identity.Service, identity.Identifier, identity.Mode, value };
        }

        public FapiRequestIdentity Identity { get; }
        public byte[] RequestStream { get; }
        public byte[] AnswerStream { get; } = new byte[4];
        public int? ErrorCode => AnswerStream[3];
    }

    public class FapiServiceDescriptor
    {
        public int ServiceId { get; }
        public int MajorVersion { get; }
        public int MinorVersion { get; }
    }
}
