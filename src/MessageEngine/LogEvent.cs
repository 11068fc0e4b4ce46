namespace MessageEngine
{
    using System.Collections.Generic;

    /// <summary>
    /// A tag and the messages added to it, kept until a LogListener takes them.
    /// </summary>
    public class LogEvent
    {
        private readonly List<string> messages = new List<string>();

        public LogEvent(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; private set; }

        public void addMessage(string message)
        {
            lock (messages)
            {
                messages.Add(message);
            }
        }

        /// <summary>
        /// Returns the messages added since the previous call and forgets them.
        /// </summary>
        internal string[] takeMessages()
        {
            lock (messages)
            {
                string[] taken = messages.ToArray();
                messages.Clear();
                return taken;
            }
        }
    }
}
