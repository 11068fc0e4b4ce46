namespace Sep.Logger
{
    using System;
    using System.IO;
    using System.Text;
    using DALLEVO.PcPos.Infrastructure;
    using MessageEngine;

    /// <summary>
    /// Appends the messages added to an event since the previous call, each with the time, the
    /// event's tag and the terminal id, to the text file of the day in Folder under Common.LogPath.
    /// </summary>
    internal class SimpleLogListener : LogListener
    {
        internal string Folder { get; set; }

        public LogEvent log(LogEvent ev)
        {
            return log(ev, string.Empty);
        }

        public LogEvent log(LogEvent ev, string TermId)
        {
            string[] messages = ev.takeMessages();
            if (messages.Length == 0)
            {
                return ev;
            }
            StringBuilder lines = new StringBuilder();
            foreach (string message in messages)
            {
                lines.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + ev.Tag + "] " + TermId + " : " + message);
            }
            string folder = Path.Combine(Common.LogPath, Folder ?? string.Empty);
            lock (typeof(SimpleLogListener))
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), lines.ToString());
            }
            return ev;
        }
    }
}
