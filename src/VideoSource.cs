/*
 * Base class that raises timestamped byte packets to video and audio subscribers.
 */
using System;

namespace DORVILIN.OV.Core
{
    public record Packet(byte[] Data, DateTime Time);

    public class VideoSource
    {
        public event Action<Packet> VideoData, AudioData;

        /// <summary>
        /// With no subscribers the packet is dropped.
        /// </summary>
        protected void FireVideoData(Packet packet) { VideoData?.Invoke(packet); }

        protected void FireAudioData(Packet packet) { AudioData?.Invoke(packet); }
    }
}
