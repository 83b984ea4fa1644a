/*
 * Checks that a grabber reading a scripted input file raises video and audio packets in order,
 * with expected relative timestamps, only until it is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DORVILIN.OV.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Grabber
{
    [TestClass]
    public class RtspGrabberTests
    {
        [TestMethod]
        public void GrabsUntilDisposed()
        {
            var path = Path.GetTempFileName();
            // Each line is kind, delay in milliseconds and payload; d's 2000 ms delay falls after
            // the disposal at 1.5 s.
            File.WriteAllText(path, "video 250 a\naudio 250 b\nvideo 250 c\nvideo 2000 d");
            var packets = new List<Packet>();
            var grabber = new RtspGrabber();
            grabber.VideoData += packets.Add;
            grabber.AudioData += packets.Add;
            grabber.Start(path);
            Thread.Sleep(1500);
            grabber.Dispose();
            // The wait outlasts d's delay, so a fourth packet would appear if events still fired
            // after Dispose.
            Thread.Sleep(2000);
            CollectionAssert.AreEqual(new[] { 'a', 'b', 'c' }, packets.ConvertAll(p => (char)p.Data[0]));
            CollectionAssert.AreEqual(new[] { 0, 0, 0.5 }, packets.ConvertAll(p => (p.Time - packets[0].Time).TotalSeconds));
        }
    }
}
