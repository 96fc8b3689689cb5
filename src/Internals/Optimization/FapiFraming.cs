using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;

namespace FapiProtocol.Core.Internals.Optimization
{
    /// <summary>
    /// Splits a request sequence into frames of whole items and keeps its position across calls.
    /// </summary>
    internal class FapiFraming
    {
        private readonly IEnumerable<FapiRequestData> _dataSequence;
        private int _seqIndex;

        private FapiRequestData CurrentElement => _dataSequence.ElementAt(_seqIndex);

        public FapiFraming(IEnumerable<FapiRequestData> dataSequence)
        {
            _dataSequence = dataSequence;
        }

        public byte[] CreateAnswerBuffer(IEnumerable<FapiRequestData> data)
        {
            var chunkLength = data.Sum(d => d.AnswerStream.Length);
            // Pads to a multiple of 4: answers of 3 and 6 bytes give 9, padded to 12.
            var padding = chunkLength % 4 > 0 ? 4 - chunkLength % 4 : 0;
            return new byte[chunkLength + padding];
        }

        public byte[] CreateRequestBuffer(IEnumerable<FapiRequestData> data)
        {
            using var requestStream = new MemoryStream();
            foreach (var item in data)
            {
                var request = item.RequestStream;
                requestStream.Write(request, 0, request.Length);
            }

            return requestStream.ToArray();
        }

        public IEnumerable<FapiRequestData> GetNextFrame(int frameSize)
        {
            if (frameSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frameSize), frameSize, "Frame size must be larger than 0!");
            }

            // Checks run at call time. The iterator advances _seqIndex only as the result is
            // enumerated, so enumerate each frame once.
            return _seqIndex >= _dataSequence.Count() ? Enumerable.Empty<FapiRequestData>() : GetNextFrameIterator(frameSize);
        }

        protected virtual int GetCurrentChunkLength()
        {
            // Uses the larger of the request and answer sizes, so a frame bounds both directions.
            return Math.Max(CurrentElement.RequestStream.Length, CurrentElement.AnswerStream.Length);
        }

        private IEnumerable<FapiRequestData> GetNextFrameIterator(int frameSize)
        {
            var dataSequence = _dataSequence.ToList();
            var bufferSize = 0;

            while (bufferSize < frameSize && _seqIndex < dataSequence.Count)
            {
                var chunkLength = GetCurrentChunkLength();
                // Items are never split; the item that would overflow starts the next frame.
                if (bufferSize + chunkLength > frameSize)
                {
                    yield break;
                }

                yield return CurrentElement;
                bufferSize += chunkLength;
                _seqIndex++;
            }
        }
    }
}
