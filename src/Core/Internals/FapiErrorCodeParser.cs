/*
 * Turns a numeric FAPI error code into text of the form "code: Name", falling back to "code:
 * UndefinedError".
 */
using System;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Models;

namespace FapiProtocol.Core.Internals
{
    internal class FapiErrorCodeParser : IFapiErrorCodeParser
    {
        public string ToErrorCodeDescription(int errorCode)
        {
            try
            {
                // The code is cast to byte for the IsDefined check. If that check throws, for
                // example because the value's type does not match the enum's underlying type, the
                // catch below returns the same fallback text.
                if (Enum.IsDefined(typeof(FapiErrorCode), (byte)errorCode))
                {
                    return $"{errorCode}: {(FapiErrorCode)errorCode}";
                }

                return $"{errorCode}: UndefinedError";
            }
            catch (Exception)
            {
                return $"{errorCode}: UndefinedError";
            }
        }
    }
}
