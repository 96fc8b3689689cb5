/*
 * Converts a service descriptor into a service DTO, keeping its service ID and its major and minor
 * version.
 */
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiProtocol.Core.Models;
using System;


namespace FapiProtocol.Core.Internals
{
    internal static class FapiServiceDescriptorExtension
    {
        public static FapiServiceDto ToFapiServiceDto(this FapiServiceDescriptor fapiServiceDescriptor)
        {
            var version = new Version(fapiServiceDescriptor.MajorVersion, fapiServiceDescriptor.MinorVersion);
            // The name is always empty. The version comes from the major and minor numbers, so
            // major 2 and minor 5 give 2.5.
            return new FapiServiceDto(string.Empty, fapiServiceDescriptor.ServiceId, version);
        }
    }
}
