using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    /// <summary>
    /// The winmm.dll functions that this library calls itself (NAudio keeps its own WaveInterop internal).
    /// </summary>
    internal static class WaveInterop
    {
        [DllImport("winmm.dll")]
        public static extern int mmioStringToFOURCC([MarshalAs(UnmanagedType.LPStr)] string s, int flags);
    }
}
