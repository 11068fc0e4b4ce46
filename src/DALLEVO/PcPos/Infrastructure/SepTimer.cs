namespace DALLEVO.PcPos.Infrastructure
{
    using System.Threading;

    /// <summary>
    /// A one-shot countdown. SetTimer keeps an interval above 0 and (re)starts the countdown with
    /// the interval kept; when it runs out, EndofTimer becomes true and ALDEFENPosTimeout is raised
    /// once. UnSetTimer stops it. A countdown that was restarted or stopped raises nothing.
    /// </summary>
    internal class SepTimer
    {
        private Timer timer;
        private object countdown;
        private int interval;

        internal bool EndofTimer { get; private set; }
        internal AsyncType AsyncType { get; set; }

        internal event ALDEFENPosTimeoutDelegate ALDEFENPosTimeout;

        internal void InitTimer()
        {
            interval = 0;
            UnSetTimer();
        }

        internal void SetTimer(int ms)
        {
            lock (this)
            {
                if (ms > 0)
                {
                    interval = ms;
                }
                UnSetTimer();
                if (interval > 0)
                {
                    countdown = new object();
                    timer = new Timer(Elapsed, countdown, interval, Timeout.Infinite);
                }
            }
        }

        internal void UnSetTimer()
        {
            lock (this)
            {
                EndofTimer = false;
                countdown = null;
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void Elapsed(object state)
        {
            lock (this)
            {
                if (state != countdown)
                {
                    return;
                }
                countdown = null;
                EndofTimer = true;
            }
            ALDEFENPosTimeoutDelegate handler = ALDEFENPosTimeout;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
