using System;

namespace NAudio.Wave
{
    /// <summary>
    /// A useful class to faciliate periodic checking that some time interval has elapsed
    /// </summary>
    class CountdownTimer
    {
        DateTime end;

        /// <summary>
        /// Creates a new countdown timer ready for use
        /// </summary>
        /// <param name="ms">Interval before we're ready</param>
        public CountdownTimer(int ms)
        {
            end = DateTime.UtcNow.AddMilliseconds(ms);
        }

        /// <summary>
        /// Indicates whether it's time to do our thing
        /// </summary>
        public bool Ready
        {
            get
            {
                // Once reached, stays true.
                return (end - DateTime.UtcNow) <= TimeSpan.Zero;
            }
        }
    }
}
