/*
 * Streams an audio file to a network device as RTP packets, paced in real time. The file is
 * checked and opened with an optional companding, and its RTP payload is copied into an output
 * packet. Each loop reads one frame into the packet after its header space, stamps the header with
 * the frame's RTP timestamp, writes header plus audio to the connected link, and sleeps until the
 * frame's due time. Progress is printed once per elapsed second.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CommonLibrary.IO;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.IO;

namespace RtpFileSender
{
    /// <summary>
    /// Sends an audio file to a DTMF device as RTP packets over UDP, in real time.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: RtpFileSender <audio file> <host> <port> [mulaw|alaw]");
                // Exit code 2 means too few arguments, 1 a rejected file path, and 0 a completed
                // send.
                return 2;
            }
            try
            {
                AudioInputFileStream.AssertAudioFilePath(args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            AudioInputFileStream stream = new AudioInputFileStream();
            if (args.Length > 3)
            {
                // Any fourth argument other than alaw selects μ-law; without a fourth argument the
                // stream keeps its own companding.
                stream.AudioCompanding = args[3] == "alaw" ? CompandingType.a_law : CompandingType.μ_law;
            }
            stream.AudioFilePath = args[0];
            stream.Open();
            AudioOutputStream packet = new AudioOutputStream(NetworkProtocolType.sip);
            // The payload is copied after Open, so it reflects the file as opened.
            packet.RtpPayload = stream.RtpPayload;
            InterfaceDtmf link = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.sip };
            link.Connect(args[1], int.Parse(args[2]));
            Console.WriteLine("Sending " + args[0] + " as " + stream.RtpPayload + " to " + args[1] + ":" + args[2]);

            int packets = 0;
            long bytes = 0;
            double due = 0;
            int reported = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (stream.Position < stream.Length)
            {
                stream.ReadAudioFrame(packet.Buffer, packet.DataOffset);
                // A frame that yields no bytes is neither sent nor counted, and adds no time to
                // the schedule.
                if (stream.ReadLength <= 0)
                {
                    continue;
                }
                packet.UpdateRtpHeader(stream.RtpTimeStamp);
                // The packet is sent from offset 0, so the header bytes before DataOffset go out
                // ahead of the ReadLength audio bytes.
                bytes += link.Write(packet.Buffer, 0, packet.DataOffset + stream.ReadLength);
                packets++;
                // due is the cumulative send time in milliseconds, so a late packet shortens the
                // next wait: with 20 ms frames, due is 60 after three packets, and at 45 ms
                // elapsed the loop sleeps 15 ms.
                due += stream.FrameDuration;
                int wait = (int)(due - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
                // reported holds the last whole second printed, so at most one line is printed per
                // pass even if several seconds went by.
                if (clock.ElapsedMilliseconds / 1000 > reported)
                {
                    reported = (int)(clock.ElapsedMilliseconds / 1000);
                    Console.WriteLine(reported + " s: " + packets + " packets, " + bytes + " bytes");
                }
            }
            Console.WriteLine("Sent " + packets + " packets, " + bytes + " bytes in " +
                (clock.ElapsedMilliseconds / 1000.0).ToString("F1") + " seconds");
            stream.Close();
            link.Dispose();
            return 0;
        }
    }
}
