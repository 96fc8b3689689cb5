using System;
using System.Collections.Generic;
using System.Linq;

namespace FapiProtocol.Core.Models
{
    public static class FapiRepository
    {
        public static IEnumerable<FapiServiceDto> AvailableFapiServices { get; set; }

        /// <summary>
        /// Throws unless exactly one service has this id, and also when discovery has not yet set
        /// the list.
        /// </summary>
        public static Version GetContractVersion(uint serviceId)
        {
            return AvailableFapiServices.Single(x => x.ServiceId == serviceId).Version;
        }
    }
}
