// Stand-in for the RTSP library and camera.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Grabber
{
    public struct RtspLogAdapter { }

    public class RtspClient
    {
        private volatile bool m_stopped;

        public void Play(string url, Action<byte[], double> onVideo, Action<byte[], double> onAudio, Action onEnded, Action onError)
        {
            new Thread(() =>
            {
                try
                {
                    int time = 0;
                    foreach (var line in File.ReadLines(url))
                    {
                        var f = line.Split(' ', 3);
                        int ms = int.Parse(f[1]);
                        Thread.Sleep(ms);
                        time += ms;
                        if (m_stopped) return;
                        (f[0] == "video" ? onVideo : f[0] == "audio" ? onAudio : throw new FormatException())(Encoding.UTF8.GetBytes(f[2]), time / 1000.0);
                    }
                    if (!m_stopped) onEnded();
                }
                catch
                {
                    if (!m_stopped) onError();
                }
            }).Start();
        }

        public void Stop() { m_stopped = true; }
    }
}
