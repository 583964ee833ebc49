/*
 * Tests the file and memory audio input streams end to end. Each test writes WAV or MP3 data
 * through the TestAudio helpers, sets the source, calls Open, drains the stream with ReadAll and
 * then checks payload type, frame size, timing, byte order, padding, companding and recording. The
 * source is set before Open (through AudioFilePath, or the constructor for the memory stream).
 * Frames are then read, Reset rewinds to the first frame, and Close ends the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Codecs;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.mp3info;
using NAudio.Wave;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class FileStreamTests
    {
        /// <summary>
        /// Reads frames until Position reaches Length, so it depends on each ReadAudioFrame call
        /// moving Position forward. Each frame is read into a buffer four bytes longer than
        /// FrameSize at offset 4, which exercises the offset argument. Only the ReadLength bytes
        /// after the offset are kept. When a list is passed, RtpTimeStamp is recorded after each
        /// kept frame, so it already includes that frame.
        /// </summary>
        private static List<byte[]> ReadAll(AudioInputStream stream, List<uint> timeStamps = null)
        {
            List<byte[]> frames = new List<byte[]>();
            while (stream.Position < stream.Length)
            {
                byte[] frame = new byte[stream.FrameSize + 4];
                stream.ReadAudioFrame(frame, 4);
                // A zero ReadLength means nothing was delivered, so that frame and its timestamp
                // are both dropped.
                if (stream.ReadLength > 0)
                {
                    frames.Add(frame.Skip(4).Take(stream.ReadLength).ToArray());
                    if (timeStamps != null) timeStamps.Add(stream.RtpTimeStamp);
                }
            }
            return frames;
        }

        [Fact]
        public void AssertAudioFilePathAcceptsSupportedFilesAndNamesEveryFault()
        {
            // These must pass without throwing: 8 kHz mono PCM, 48 kHz stereo PCM, μ-law and three
            // MP3 frames.
            AudioInputFileStream.AssertAudioFilePath(TestAudio.WritePcm("a.wav", 8000, 1, new short[10]));
            AudioInputFileStream.AssertAudioFilePath(TestAudio.WritePcm("b.wav", 48000, 2, new short[10]));
            AudioInputFileStream.AssertAudioFilePath(TestAudio.WriteMuLaw("c.wav", new short[10]));
            string mp3 = TestAudio.TempPath("d.mp3");
            File.WriteAllBytes(mp3, TestAudio.Mp3Frames(3, false));
            AudioInputFileStream.AssertAudioFilePath(mp3);

            // An empty path is reported as ArgumentNullException, not as a missing file.
            Assert.Throws<ArgumentNullException>(() => AudioInputFileStream.AssertAudioFilePath(""));
            Assert.Throws<FileNotFoundException>(() => AudioInputFileStream.AssertAudioFilePath(TestAudio.TempPath("none.wav")));
            string junk = TestAudio.TempPath("junk.mp3");
            File.WriteAllBytes(junk, new byte[100]);
            // A hundred zero bytes named .mp3 and plain text named .wav both fail as
            // FormatException, because the content is checked for the extension's format.
            Assert.Throws<FormatException>(() => AudioInputFileStream.AssertAudioFilePath(junk));
            string text = TestAudio.TempPath("junk.wav");
            File.WriteAllText(text, "not a wave");
            Assert.Throws<FormatException>(() => AudioInputFileStream.AssertAudioFilePath(text));

            string bad = TestAudio.TempPath("bad.wav");
            // An 8-bit stereo file breaks two rules at once. The message names both faults,
            // channel count first and bit depth last, which is why Contains and EndsWith are used.
            using (WaveFileWriter writer = new WaveFileWriter(bad, new WaveFormat(8000, 8, 2)))
            {
                writer.Write(new byte[10], 0, 10);
            }
            NotSupportedException e = Assert.Throws<NotSupportedException>(() => AudioInputFileStream.AssertAudioFilePath(bad));
            Assert.Contains("the channel count is not Mono,", e.Message);
            Assert.EndsWith("the bits per sample is not 16 bit.", e.Message);
            // The same text renamed to .txt gives NotSupportedException instead of
            // FormatException, so an unknown extension is rejected before the content is read.
            File.Move(text, text + ".txt");
            Assert.Throws<NotSupportedException>(() => AudioInputFileStream.AssertAudioFilePath(text + ".txt"));
        }

        [Fact]
        public void WaveFileStreamsAsBigEndianFramesPaddedAtTheEnd()
        {
            // 0.125 s at 8 kHz is 1000 samples, or 2000 bytes of 16-bit mono.
            short[] samples = TestAudio.Sine(8000, 1, 0.125, 440, 0.5);   // 1000 samples, 2000 bytes
            AudioInputFileStream stream = new AudioInputFileStream();
            stream.AudioFilePath = TestAudio.WritePcm("mono.wav", 8000, 1, samples);
            Assert.Equal(RtpPayloadType.PCM16bitBigEndianMono8kHz, stream.RtpPayload);
            Assert.Equal(0.125, stream.TotalSeconds, 3);
            stream.Open();
            Assert.True(stream.DataReady);
            // 800 bytes of 16-bit mono is 400 samples, which at 8 kHz is the 50 ms checked next.
            Assert.Equal(800, stream.FrameSize);
            Assert.Equal(50.0, stream.FrameDuration);

            List<uint> stamps = new List<uint>();
            List<byte[]> frames = ReadAll(stream, stamps);
            // The 2000 bytes come out as two full frames plus 400 real bytes. The last frame still
            // reports 800 bytes.
            Assert.Equal(new[] { 800, 800, 800 }, frames.Select(f => f.Length));
            // The timestamp moves 400 samples per frame and is read after each frame, so the first
            // value is 400, not 0.
            Assert.Equal(new uint[] { 400, 800, 1200 }, stamps);
            // Sample i sits in frame i / 400 at byte (i % 400) * 2, high byte first. For example,
            // sample 401 is bytes 2 and 3 of frame 1.
            for (int i = 0; i < 1000; i++)
            {
                byte[] frame = frames[i / 400];
                int at = (i % 400) * 2;
                Assert.Equal(samples[i], (short)((frame[at] << 8) | frame[at + 1]));
            }
            // Frame 2 holds samples 800 to 999 in its first 400 bytes, and the rest is zero
            // padding.
            Assert.All(frames[2].Skip(400), b => Assert.Equal(0, b));

            // Reset moves Position back to the start of the data (46 in this file) and zeroes the
            // timestamp, so the first frame reads again unchanged.
            stream.Reset();
            Assert.Equal(46, stream.Position);
            Assert.Equal(0u, stream.RtpTimeStamp);
            Assert.Equal(frames[0], ReadAll(stream)[0]);
            stream.Close();
            Assert.False(stream.StreamIsOpen);

            // stereo 48 kHz: 1200-byte frames, each 4-byte block written in reverse
            AudioInputFileStream stereo = new AudioInputFileStream();
            // Stored little-endian, the first two samples are the bytes 02 01 04 03. Reversing
            // that 4-byte block gives 03 04 01 02, which is both samples big-endian with their
            // order swapped. A 1200-byte frame holds 300 stereo sample pairs, which gives the
            // timestamp delta of 300.
            stereo.AudioFilePath = TestAudio.WritePcm("stereo.wav", 48000, 2, new short[] { 0x0102, 0x0304, 0x0506, 0x0708 });
            stereo.Open();
            Assert.Equal(1200, stereo.FrameSize);
            Assert.Equal(300u, stereo.RtpTimeStampDelta);
            byte[] first = ReadAll(stereo)[0];
            // The eight real bytes are followed by zero padding.
            Assert.Equal(new byte[] { 3, 4, 1, 2, 7, 8, 5, 6, 0 }, first.Take(9));
            stereo.Close();

            // μ-law is sent as it is stored
            byte[] law = File.ReadAllBytes(TestAudio.WriteMuLaw("law.wav", samples)).Skip(58).ToArray();
            // The expected bytes are everything after the first 58 bytes of an identical μ-law
            // file. The first 800 of them (100 ms at one byte per sample) must come out unchanged.
            AudioInputFileStream lawStream = new AudioInputFileStream();
            lawStream.AudioFilePath = TestAudio.WriteMuLaw("law2.wav", samples);
            lawStream.Open();
            Assert.Equal(RtpPayloadType.μ_law, lawStream.RtpPayload);
            Assert.Equal(law.Take(800), ReadAll(lawStream)[0]);
            lawStream.Close();
        }

        [Fact]
        public void CompandingTurnsPcmIntoLawFrames()
        {
            // 1000 samples become 1000 one-byte law samples: one 800-byte frame and then 200
            // bytes.
            short[] samples = TestAudio.Sine(8000, 1, 0.125, 300, 0.5);   // a full frame, then 200 samples
            string path = TestAudio.WritePcm("pcm.wav", 8000, 1, samples);
            foreach (CompandingType law in new[] { CompandingType.μ_law, CompandingType.a_law })
            {
                AudioInputFileStream stream = new AudioInputFileStream();
                // The companding law is chosen before the path, and RtpPayload follows the law
                // rather than the file's PCM format.
                stream.AudioCompanding = law;
                stream.AudioFilePath = path;
                Assert.Equal(law == CompandingType.μ_law ? RtpPayloadType.μ_law : RtpPayloadType.a_law, stream.RtpPayload);
                stream.Open();
                Assert.Equal(800, stream.FrameSize);
                byte[] frame = new byte[800];
                stream.ReadAudioFrame(frame, 0);
                Assert.Equal(800, stream.ReadLength);
                // One byte per sample, so 800 bytes move the timestamp by 800.
                Assert.Equal(800u, stream.RtpTimeStamp);
                for (int i = 0; i < 800; i++)
                {
                    short decoded = law == CompandingType.μ_law
                        ? MuLawDecoder.MuLawToLinearSample(frame[i])
                        : ALawDecoder.ALawToLinearSample(frame[i]);
                    // Decoding each byte back to linear must land within 600 of the source sample,
                    // a margin for 8-bit law quantisation at half scale.
                    Assert.InRange(decoded - samples[i], -600, 600);
                }
                // the short last frame is padded with zeros, not with the previous frame
                stream.ReadAudioFrame(frame, 0);
                // The second frame carries the remaining 200 bytes and is padded to the full 800.
                Assert.Equal(800, stream.ReadLength);
                Assert.All(frame.Skip(200), b => Assert.Equal(0, b));
                stream.Close();
            }

            // 24 kHz a-law keeps every third byte; the short last frame is padded with zeros
            AudioInputFileStream alaw = new AudioInputFileStream { AudioCompanding = CompandingType.a_law };
            // 0.25 s at 24 kHz is 6000 bytes. Keeping every third byte leaves 2000 bytes, read as
            // 800, 800 and 400, which is three frames. The 10-byte gap before the zero check
            // allows for rounding at the end.
            alaw.AudioFilePath = TestAudio.WriteALaw("alaw.wav", TestAudio.Sine(24000, 1, 0.25, 300, 0.5));
            alaw.Open();
            Assert.Equal(RtpPayloadType.a_law, alaw.RtpPayload);
            byte[][] frames = ReadAll(alaw).ToArray();
            Assert.Equal(3, frames.Length);
            Assert.Contains(frames[2].Take(400), b => b != 0);
            Assert.All(frames[2].Skip(410), b => Assert.Equal(0, b));
            alaw.Close();
        }

        [Fact]
        public void RecordWritesTheFramesReadAndPeaksAreReported()
        {
            // The recording goes into a new GUID-named folder, so Single finds exactly the one
            // file this run wrote.
            string folder = Path.GetDirectoryName(TestAudio.TempPath("x"));
            string recordings = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(recordings);
            string previous = Directory.GetCurrentDirectory();
            // The input is then given by bare file name, so the current directory is moved to the
            // temp folder and restored in finally.
            Directory.SetCurrentDirectory(folder);
            try
            {
                short[] samples = TestAudio.Sine(8000, 1, 0.5, 400, 0.5);
                string file = Path.GetFileName(TestAudio.WritePcm("rec.wav", 8000, 1, samples));
                AudioInputFileStream stream = new AudioInputFileStream();
                stream.AudioFilePath = file;
                stream.RecordPath = recordings;
                stream.Record = true;
                List<CommonLibrary.MaxSampleEventArgs> peaks = new List<CommonLibrary.MaxSampleEventArgs>();
                stream.MaximumCalculated += (s, e) => peaks.Add(e);
                stream.Open();
                List<byte[]> frames = ReadAll(stream);
                stream.Close();

                string recorded = Directory.GetFiles(recordings).Single();
                // The recorded file must equal all frames read joined together, including the
                // padding.
                Assert.Equal(frames.SelectMany(f => f), File.ReadAllBytes(recorded));
                // 0.5 s at 8 kHz is 4000 samples. Peaks are reported per 2000 samples, so there
                // are two events, each near the tone's ±0.5 amplitude.
                Assert.Equal(2, peaks.Count);              // 4000 samples in blocks of 2000
                Assert.All(peaks, p => Assert.InRange(p.MaxSample, 0.49f, 0.51f));
                Assert.All(peaks, p => Assert.InRange(p.MinSample, -0.51f, -0.49f));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void Mp3FileAndMemoryTakeTheirTimingFromTheFrames()
        {
            string path = TestAudio.TempPath("tone.mp3");
            // The frames are 417 bytes, MPEG-1 layer III, 128 kbit/s, 44.1 kHz. 128 kbit/s is
            // 16000 bytes per second. A frame lasts 1152 / 44100 s, about 26.12 ms, which on a 90
            // kHz RTP clock gives 2351 ticks.
            File.WriteAllBytes(path, TestAudio.Mp3Frames(10, false));
            AudioInputFileStream stream = new AudioInputFileStream();
            stream.AudioFilePath = path;
            stream.Open();
            Assert.Equal(RtpPayloadType.MPEG, stream.RtpPayload);
            Assert.Equal(417, stream.FrameSize);
            Assert.Equal(1152 * 1000.0 / 44100, stream.FrameDuration, 6);
            Assert.Equal(16000, stream.AverageBytesPerSecond);
            Assert.Equal(2351u, stream.RtpTimeStampDelta);
            Assert.Equal(0u, stream.RtpTimeStamp);
            Assert.Equal(10 * 1152 / 44100.0, stream.TotalSeconds, 6);
            stream.Close();
            // Headers read by two separate readers hash equal, so the hash follows the header
            // content rather than the instance.
            Assert.Equal(new MpegFrameInfo(path).ReadFirstHeader().GetHashCode(), new MpegFrameInfo(path).ReadFirstHeader().GetHashCode());

            MemoryStream memory = new MemoryStream(TestAudio.Mp3Frames(3, true));
            // Passing offset 0 means the MPEG data starts at the first byte of the memory stream.
            AudioInputMemoryStream memoryStream = new AudioInputMemoryStream(memory, RtpPayloadType.MPEG, 0);
            memoryStream.Open();
            Assert.Equal(417, memoryStream.FrameSize);
            Assert.Equal(16000, memoryStream.AverageBytesPerSecond);
            Assert.Equal(ChannelMode.Mono, memoryStream.Mp3FileInfo.ChannelMode);
            byte[] frame = new byte[417];
            // The three frames each come back starting with the same four header bytes. A fourth
            // read returns null, and after Reset reading starts over.
            for (int i = 0; i < 3; i++)
            {
                Assert.NotNull(memoryStream.Mp3FileInfo.ReadNextFrame(frame, 0));
                Assert.Equal(new byte[] { 0xFF, 0xFB, 0x90, 0xC0 }, frame.Take(4));
            }
            Assert.Null(memoryStream.Mp3FileInfo.ReadNextFrame(frame, 0));
            memoryStream.Reset();
            Assert.NotNull(memoryStream.Mp3FileInfo.ReadNextFrame(frame, 0));
            memoryStream.Close();
        }

        [Fact]
        public void MemoryStreamSendsItsPayloadFromTheStart()
        {
            byte[] law = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            // Offset 100 leaves 900 bytes: one 800-byte frame and 100 bytes padded into a second.
            // At one byte per sample at 8 kHz, each frame lasts 100 ms.
            AudioInputMemoryStream lawStream = new AudioInputMemoryStream(new MemoryStream(law), RtpPayloadType.a_law, 100);
            lawStream.Open();
            List<byte[]> frames = ReadAll(lawStream);
            Assert.Equal(2, frames.Count);
            Assert.Equal(law.Skip(100).Take(800), frames[0]);
            Assert.Equal(law.Skip(900), frames[1].Take(100));
            Assert.Equal(100.0, lawStream.FrameDuration);
            lawStream.Close();

            byte[] pcm = { 1, 2, 3, 4, 5, 6 };
            // At 24 kHz 16-bit mono a frame is 600 bytes, or 300 samples. Offset 2 skips bytes 1
            // and 2. The pairs 3,4 and 5,6 are swapped to big-endian, and the rest is padding.
            AudioInputMemoryStream pcmStream = new AudioInputMemoryStream(new MemoryStream(pcm), RtpPayloadType.PCM16bitBigEndianMono24kHz, 2);
            pcmStream.Open();
            Assert.Equal(600, pcmStream.FrameSize);
            Assert.Equal(new byte[] { 4, 3, 6, 5, 0 }, ReadAll(pcmStream)[0].Take(5));
            Assert.Equal(300u, pcmStream.RtpTimeStamp);

            // An unknown payload type is rejected by the constructor itself.
            Assert.Throws<NotSupportedException>(() => new AudioInputMemoryStream(new MemoryStream(pcm), RtpPayloadType.unknown, 0));
        }
    }
}
