using System;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Collects samples in blocks of NotificationCount and reports the largest and smallest
    /// sample of each block through MaximumCalculated.
    /// </summary>
    public class SampleAggregatorType
    {
        private float maxValue;
        private float minValue;
        private int count;

        public event EventHandler<CommonLibrary.MaxSampleEventArgs> MaximumCalculated;

        /// <summary>
        /// Samples per block; 0 reports nothing.
        /// </summary>
        public int NotificationCount { get; set; }

        public void Clear()
        {
            maxValue = minValue = 0;
            count = 0;
        }

        public void Add(float value)
        {
            maxValue = Math.Max(maxValue, value);
            minValue = Math.Min(minValue, value);
            count++;
            if (NotificationCount > 0 && count >= NotificationCount)
            {
                EventHandler<CommonLibrary.MaxSampleEventArgs> handler = MaximumCalculated;
                if (handler != null)
                {
                    handler(this, new CommonLibrary.MaxSampleEventArgs(maxValue, minValue));
                }
                Clear();
            }
        }
    }
}
