using System;

namespace CommonLibrary
{
    /// <summary>
    /// The largest and smallest sample of a block of samples.
    /// </summary>
    public class MaxSampleEventArgs : EventArgs
    {
        public MaxSampleEventArgs(float maxSample, float minSample)
        {
            MaxSample = maxSample;
            MinSample = minSample;
        }

        public float MaxSample { get; private set; }

        public float MinSample { get; private set; }
    }
}
