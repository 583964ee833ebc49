/*
 * Builds test inputs on disk and in memory: sine-wave PCM, μ-law and a-law WAV files, raw MP3
 * frame bytes, and XML round trips for XmlSerializableBase objects. Sine produces interleaved
 * 16-bit samples, which WritePcm saves directly or WriteMuLaw and WriteALaw compress one byte per
 * sample through WriteLaw. Every file lands under TempPath, so names never collide. Test
 * parallelization is switched off for the whole assembly because several tests change the
 * DataManager.Instance singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CommonLibrary.Protocol.XML;
using NAudio.Codecs;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NAudio.Telvotec.Tests
{
    /// <summary>
    /// Audio files that the tests write for themselves.
    /// </summary>
    internal static class TestAudio
    {
        /// <summary>The XML that source writes inside an element of the given name.</summary>
        public static string WriteXml(XmlSerializableBase source, string element)
        {
            // The StringWriter stays outside the using block so its text can still be read after
            // the XmlWriter has been disposed and flushed.
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                writer.WriteStartElement(element);
                // The outer element is supplied here, so source.WriteXml writes only the contents
                // of that element.
                source.WriteXml(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        public static void ReadXml(XmlSerializableBase target, string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                // The reader starts before the root element, and target.ReadXml is expected to
                // find and consume the element that WriteXml produced.
                target.ReadXml(reader);
            }
        }

        public static string TempPath(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "naudio-telvotec-tests");
            Directory.CreateDirectory(folder);
            // A GUID in "N" form (32 hex digits) is prefixed to the name, so repeated calls with
            // the same name, such as "mono.wav", give distinct files.
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + "_" + name);
        }

        /// <summary>16-bit PCM samples, frequency Hz at amplitude (0..1), all channels alike.</summary>
        public static short[] Sine(int sampleRate, int channels, double seconds, double frequency, double amplitude)
        {
            // The frame count is truncated toward zero: 8000 Hz for 0.5 s gives 4000 frames, or
            // 8000 shorts in stereo.
            int frames = (int)(sampleRate * seconds);
            short[] samples = new short[frames * channels];
            for (int i = 0; i < frames; i++)
            {
                // With amplitude 0.5, the peak is about 16383. The angle steps by
                // 2π·frequency/sampleRate for each frame.
                short value = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
                for (int c = 0; c < channels; c++)
                {
                    // Samples are interleaved frame by frame, so channel c of frame i sits at
                    // i*channels+c.
                    samples[i * channels + c] = value;
                }
            }
            return samples;
        }

        public static string WritePcm(string name, int sampleRate, int channels, short[] samples)
        {
            string path = TempPath(name);
            using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels)))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
            return path;
        }

        /// <summary>
        /// MPEG-1 layer III frames, 128 kbit/s, 44.1 kHz (417 bytes each): valid headers, zero bodies.
        /// </summary>
        public static byte[] Mp3Frames(int count, bool mono)
        {
            // Each frame takes 417 bytes. Only its first four bytes are set; the rest stay zero.
            byte[] data = new byte[count * 417];
            for (int i = 0; i < count; i++)
            {
                data[i * 417] = 0xFF;
                data[i * 417 + 1] = 0xFB;
                data[i * 417 + 2] = 0x90;
                // The mono flag changes only the fourth byte of each header.
                data[i * 417 + 3] = (byte)(mono ? 0xC0 : 0x00);
            }
            return data;
        }

        public static string WriteMuLaw(string name, short[] samples)
        {
            // This gives 8 kHz mono, with each 16-bit sample compressed into a single byte.
            return WriteLaw(name, WaveFormat.CreateMuLawFormat(8000, 1), samples.Select(MuLawEncoder.LinearToMuLawSample));
        }

        /// <summary>24 kHz a-law.</summary>
        public static string WriteALaw(string name, short[] samples)
        {
            return WriteLaw(name, WaveFormat.CreateALawFormat(24000, 1), samples.Select(ALawEncoder.LinearToALawSample));
        }

        private static string WriteLaw(string name, WaveFormat format, IEnumerable<byte> bytes)
        {
            string path = TempPath(name);
            // The compressed bytes are written raw, so the data chunk holds exactly one byte per
            // input sample.
            byte[] data = bytes.ToArray();
            using (WaveFileWriter writer = new WaveFileWriter(path, format))
            {
                writer.Write(data, 0, data.Length);
            }
            return path;
        }
    }
}
