/*
 * Stand-in for Windows' winmm.dll (the sound-card API), built as libwinmm.so so that Mono
 * resolves [DllImport("winmm.dll")] on a machine without Windows or a sound card.
 * It offers only what this library and NAudio 1.10 call.
 */
#include <stdint.h>

/* FOURCC of the first four characters, padded with spaces (flags are ignored). */
int32_t mmioStringToFOURCC(const char *s, uint32_t flags)
{
    unsigned char c[4] = { ' ', ' ', ' ', ' ' };
    int i;
    (void)flags;
    for (i = 0; i < 4 && s && s[i]; i++)
        c[i] = (unsigned char)s[i];
    return (int32_t)(c[0] | (c[1] << 8) | (c[2] << 16) | ((uint32_t)c[3] << 24));
}
