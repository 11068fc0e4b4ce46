/*
 * Checks that SimpleLogListener, given the same LogEvent twice with a message added in between,
 * writes each message once instead of writing the first message again on the second call.
 */
using System;
using System.IO;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;
using Sep.Logger;
using Xunit;

namespace DALLEVO.PcPos.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void TwoCallsOnOneLogEventWriteEachMessageOnce()
        {
            // A new GUID folder keeps lines from earlier runs out of the file, so exactly two
            // lines can be expected.
            SimpleLogListener listener = new SimpleLogListener { Folder = Guid.NewGuid().ToString() };
            LogEvent ev = new LogEvent("Tag");
            ev.addMessage("first");
            listener.log(ev, "10000");
            ev.addMessage("second");
            listener.log(ev, "10000");
            string[] lines = File.ReadAllLines(Path.Combine(Common.LogPath, listener.Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".txt"));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[Tag] 10000 : first", lines[0]);
            Assert.EndsWith("[Tag] 10000 : second", lines[1]);
        }
    }
}
