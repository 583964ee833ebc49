/*
 * Pairs a total sample count with a list of index entries, with no behavior of its own.
 */
using System.Collections.Generic;
namespace NAudio.Wave
{
    internal class TOCCacheItem
    {
        public long TotalSamples;
        public List<NAudio.Telvotec.mp3info.Mp3Index> TableOfContents;
    }
}
