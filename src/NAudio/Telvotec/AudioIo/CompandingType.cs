namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Law that 16-bit PCM audio is companded to before it is sent.
    /// </summary>
    public enum CompandingType
    {
        none = 0,
        μ_law = 1,
        a_law = 2
    }
}
