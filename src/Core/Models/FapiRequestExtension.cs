using System;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using RENBEVIA.Foundation.Logger;

namespace FapiProtocol.Core.Models
{
    public static class FapiRequestExtension
    {
        /// <summary>
        /// Returns the first nonzero error code in slot order; a missing code counts as 0, and 0
        /// means no entry failed.
        /// </summary>
        public static int GetErrorCode(this FapiRequest fapiRequest)
        {
            foreach (var slotData in fapiRequest.Data)
            {
                foreach (var rd in slotData.Value.Data)
                {
                    if (rd.ErrorCode.GetValueOrDefault() == 0)
                    {
                        continue;
                    }

                    // Only FapiRequestData entries carry the streams and identity needed for the
                    // log lines.
                    if (rd is FapiRequestData frd)
                    {
                        Log.Error($"Request {BitConverter.ToString(frd.RequestStream)} caused {rd.ErrorCode} with Answer {BitConverter.ToString(frd.AnswerStream)}");
                        Log.Error($"Service: {frd.Identity.Service}; Identifier: {frd.Identity.Identifier}; Mode:{frd.Identity.Mode};");
                    }
                    return rd.ErrorCode ?? 0;
                }
            }
            return 0;
        }
    }
}
