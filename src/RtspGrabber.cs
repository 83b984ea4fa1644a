/*
 * Pulls frames from an RTSP client and hands them to VideoSource subscribers on its own worker
 * thread, at most one video and one audio packet per round. The client's callbacks store the next
 * frame of each kind only while the worker has armed that kind's flag, then set the shared event;
 * the worker fires whichever packets arrived and rearms. Timestamps are rebased onto the
 * wall-clock time of Start using each stream's first presentation time. Stream end, stream error
 * and disposal all go through Release, which stops both the worker and the client.
 */
using System;
using DORVILIN.OV.Core;

namespace Grabber
{
    public class RtspGrabber : VideoSource, IDisposable
    {
        #region private
        private unsafe RtspLogAdapter* m_logger;
        private System.Threading.Thread m_thread;
        private bool _isRunning = false;
        private bool _isToUseVideoData = false;
        private bool _isToUseAudioData = false;
        private System.Threading.ManualResetEvent manualResetEvent = new System.Threading.ManualResetEvent(false);
        private Packet _videoPacket;
        private Packet _audioPacket;
        private RtspClient m_client;

        private DateTime m_start = DateTime.Now;
        /// <summary>
        /// -1 means no frame seen yet; the first frame's time becomes the base, so a stream
        /// starting at 12.5 s then delivering 13.0 s gives m_start plus 0.5 s.
        /// </summary>
        private double m_audioStartPresentationTimeSeconds = -1;
        private double m_videoStartPresentationTimeSeconds = -1;

        private void InitializeFields()
        {
            m_start = DateTime.Now;
            m_videoStartPresentationTimeSeconds = -1;
            m_audioStartPresentationTimeSeconds = -1;
        }

        ~RtspGrabber()
        {
            Dispose(false);
        }

        private void StartThreadProc()
        {
            manualResetEvent.Reset();
            while (_isRunning)
            {
                _videoPacket = null;
                _audioPacket = null;
                _isToUseVideoData = true;
                _isToUseAudioData = true;
                // Sleeps until a callback stores a packet or Release sets the event.
                manualResetEvent.WaitOne();
                if (!_isRunning)
                    break;

                Packet packet = _videoPacket;
                if (packet != null) FireVideoData(packet);
                packet = _audioPacket;
                if (packet != null) FireAudioData(packet);
                manualResetEvent.Reset();
            }
        }

        private void OnVideoFrame(byte[] data, double presentationTimeSeconds)
        {
            if (m_videoStartPresentationTimeSeconds < 0) m_videoStartPresentationTimeSeconds = presentationTimeSeconds;
            if (!_isToUseVideoData) return;
            // Clearing the flag stops later video frames from replacing this packet until the
            // worker rearms it; frames in between are dropped.
            _isToUseVideoData = false;
            _videoPacket = new Packet(data, m_start.AddSeconds(presentationTimeSeconds - m_videoStartPresentationTimeSeconds));
            manualResetEvent.Set();
        }

        private void OnAudioFrame(byte[] data, double presentationTimeSeconds)
        {
            if (m_audioStartPresentationTimeSeconds < 0) m_audioStartPresentationTimeSeconds = presentationTimeSeconds;
            if (!_isToUseAudioData) return;
            _isToUseAudioData = false;
            _audioPacket = new Packet(data, m_start.AddSeconds(presentationTimeSeconds - m_audioStartPresentationTimeSeconds));
            manualResetEvent.Set();
        }

        private void Release()
        {
            // Gives the worker up to 99 ms to finish a round in progress before it is told to
            // stop.
            System.Threading.SpinWait.SpinUntil(() => !_isRunning || !manualResetEvent.WaitOne(0), 99);
            _isRunning = false;
            // Wakes a waiting worker so it sees _isRunning false and exits.
            manualResetEvent.Set();
            m_client?.Stop();
        }

        private void OnStreamEnded() { Release(); }

        private void OnStreamError() { Release(); }

        #endregion

        public void Start(string url)
        {
            InitializeFields();
            _isRunning = true;
            (m_thread = new System.Threading.Thread(StartThreadProc)).Start();
            (m_client = new RtspClient()).Play(url, OnVideoFrame, OnAudioFrame, OnStreamEnded, OnStreamError);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Same cleanup whether reached from Dispose or from the finalizer.
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
