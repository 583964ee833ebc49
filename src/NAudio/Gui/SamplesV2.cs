/*
 * Mutable data holder with three public fields and no behaviour or validation.
 */
namespace NAudio.Gui
{
    public class SamplesV2
    {
        public float level;
        public double threshold;
        public int RPM;
    }
}
