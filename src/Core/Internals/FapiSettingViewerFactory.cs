/*
 * Builds setting viewers for FAPI requests and reports any nonzero protocol error in the request.
 * The error is sent to the optional tracker and also written to the log. A failure while reporting
 * is logged and swallowed, so it never stops a viewer from being returned.
 */
using FapiProtocol.Core.Contracts;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiAccessLayer;
using FapiAccessLayer.Abstractions;
using FapiProtocol.Core.Models;
using RENBEVIA.Foundation.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FapiProtocol.Core.Internals
{
    internal class FapiSettingViewerFactory : IFapiSettingViewerFactory
    {
        private readonly IUnknownStepCallback _unknownStepCallback;
        private readonly IFapiErrorCodeParser _fapiErrorCodeParser;
        private readonly IAppCenterTracker _appCenterTracker;

        public FapiSettingViewerFactory(
            IUnknownStepCallback unknownStepCallback,
            IFapiErrorCodeParser fapiErrorCodeParser,
            IAppCenterTracker appCenterTracker = null)
        {
            _unknownStepCallback = unknownStepCallback;
            _fapiErrorCodeParser = fapiErrorCodeParser;
            _appCenterTracker = appCenterTracker;
        }

        public IFapiSettingViewer Create(FapiRequest fapiRequest)
        {
            var fapiSettingViewer = FapiSettingViewer.Create(fapiRequest, _unknownStepCallback);
            
            // GetErrorCode is evaluated outside TrackProtocolError's try block, so an exception
            // from it reaches the caller. Tracking also runs only after the viewer has been
            // created.
            TrackProtocolError(fapiRequest.GetErrorCode());
            
            return fapiSettingViewer;
        }

        private void TrackProtocolError(int fapiError)
        {
            try
            {
                // Zero means no error; nothing is tracked or logged.
                if (fapiError == 0)
                {
                    return;
                }

                string categoryProtocolError = "[FAPI] Protocol: Error [v1]";
                
                Dictionary<string, string> protocolErrorProperties = new Dictionary<string, string>
                {
                    { "Error code", _fapiErrorCodeParser.ToErrorCodeDescription(fapiError) }
                };
                
                // The null-conditional call skips tracking when no tracker was supplied, but the
                // log line below is still written.
                _appCenterTracker?.TrackEvents(categoryProtocolError, protocolErrorProperties);
                
                // Produces "key: value" pairs joined by "; "; with the single entry this is "Error
                // code: " followed by the parser's text.
                var listFapiProtocolErrors = string.Join("; ",
                    from kvp in protocolErrorProperties
                    select kvp.Key + ": " + kvp.Value);
                
                Log.Message($"[APP CENTER] {categoryProtocolError}: {listFapiProtocolErrors}\n");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        
    }
}
