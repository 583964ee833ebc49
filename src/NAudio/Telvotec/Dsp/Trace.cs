namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// Trace ids of the DSP classes.
    /// </summary>
    public enum Trace
    {
        PROC_BEGIN = 600,
        ERROR = 601
    }
}
