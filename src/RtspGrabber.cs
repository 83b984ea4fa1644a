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

        private DateTime m_start = DateTime.Now;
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
                // Cleared every cycle so a stale packet is never fired twice.
                _videoPacket = null;
                _audioPacket = null;
                _isToUseVideoData = true;
                _isToUseAudioData = true;
                manualResetEvent.WaitOne();
                // Setting the event to stop the thread also wakes this wait, so the flag is
                // checked again before anything fires.
                if (!_isRunning)
                    break;

                // Each field is read once into a local so the null check and the call see the same
                // packet.
                Packet packet = _videoPacket;
                if (packet != null) FireVideoData(packet);
                packet = _audioPacket;
                if (packet != null) FireAudioData(packet);
                // Reset after firing so the next cycle blocks until signalled again.
                manualResetEvent.Reset();
            }
        }

        private void OnStreamEnded() { Release(); }

        private void OnStreamError() { Release(); }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose already ran Release, so the finalizer must not run it again.
            GC.SuppressFinalize(this);
        }
    }
}
