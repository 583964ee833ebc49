/*
 * Pulls a live MP3 stream over HTTP on a background thread and hands its frames to a consumer
 * through a bounded queue. StartStreaming opens the response on the caller's thread and starts
 * readFrames. readFrames parses frames, tracks format changes, blocks while the queue is full and
 * raises DataAvailable for each frame. ReadNextMp3Frame takes frames without blocking and wakes
 * the reader. StopStreaming sets stopping, aborts the request and joins the thread. The frames
 * queue is both the shared buffer and the monitor that both sides wait on and pulse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using NAudio.Telvotec.mp3info;
using NAudio.Wave;

namespace NAudio.Telvotec.RtpFault
{
    /// <summary>
    /// Listens to a live MP3 stream over HTTP: a background thread reads its frames into a
    /// bounded buffer, from which they are taken one at a time.
    /// </summary>
    public class NetworkAudioStreamListener : INotifyPropertyChanged
    {
        /// <summary>
        /// About 5 s holds for roughly 26 ms frames, e.g. 1152 samples at 44.1 kHz: 200 frames ×
        /// 26.1 ms ≈ 5.2 s.
        /// </summary>
        private const int DEFAULT_BUFFER_CAPACITY = 200;          // frames, about 5 s
        /// <summary>
        /// Limits how long GetResponse may take before it throws.
        /// </summary>
        private const int CONNECT_TIMEOUT_MILLISECONDS = 5000;

        private readonly Queue<Mp3Frame> frames = new Queue<Mp3Frame>();
        private HttpWebRequest request;
        private Thread readThread;
        /// <summary>
        /// volatile so the reader thread sees the change from StopStreaming without taking a lock.
        /// </summary>
        private volatile bool stopping;

        public NetworkAudioStreamListener()
        {
            BufferCapacity = DEFAULT_BUFFER_CAPACITY;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised with the bytes of each frame that arrives.</summary>
        public event EventHandler<WaveInEventArgs> DataAvailable;

        public string Url { get; set; }

        public bool IsListening { get; private set; }

        /// <summary>The format of the frames arriving; replaced when it changes.</summary>
        public Mp3FrameInfo Mp3FileInfo { get; private set; }

        /// <summary>Frames the buffer holds at most.</summary>
        public int BufferCapacity { get; private set; }

        public double BufferPercentFull
        {
            get
            {
                lock (frames)
                {
                    // E.g. 50 queued frames of 200 gives 25.
                    return frames.Count * 100.0 / BufferCapacity;
                }
            }
        }

        /// <summary>
        /// Opens Url (a failure throws here) and starts reading its frames.
        /// </summary>
        public void StartStreaming()
        {
            // A second call while listening keeps the existing stream and queue.
            if (IsListening)
            {
                return;
            }
            lock (frames)
            {
                // Frames left from an earlier stream are dropped before a new one is read.
                frames.Clear();
            }
            Mp3FileInfo = null;
            stopping = false;
            request = (HttpWebRequest)WebRequest.Create(Url);
            request.Timeout = CONNECT_TIMEOUT_MILLISECONDS;
            // Blocks until the response arrives; a connection failure or timeout throws to the
            // caller, and IsListening stays false.
            WebResponse response = request.GetResponse();
            // Set before the thread starts, so the reader's finally, which sets it false, cannot
            // run first.
            setListening(true);
            readThread = new Thread(() => readFrames(response));
            // A background thread does not keep the process alive if reading has not finished.
            readThread.IsBackground = true;
            readThread.Start();
        }

        public void StopStreaming()
        {
            // Set first so the reader's loops stop at their next check.
            stopping = true;
            if (request != null)
            {
                // Aborting makes a blocked network read fail, which ends readFrames through its
                // catch and finally.
                request.Abort();
                request = null;
            }
            lock (frames)
            {
                // Wakes the reader if it is waiting for room in a full queue, so it sees stopping.
                Monitor.PulseAll(frames);
            }
            // Joining from the reader thread itself, e.g. inside one of its event handlers, would
            // never return, so that case is skipped.
            if (readThread != null && readThread != Thread.CurrentThread)
            {
                readThread.Join();
            }
            readThread = null;
        }

        /// <summary>The next buffered frame; null when there is none.</summary>
        public Mp3Frame ReadNextMp3Frame()
        {
            Mp3Frame frame;
            lock (frames)
            {
                // Never blocks; while the stream is still buffering, the result is null.
                if (frames.Count == 0)
                {
                    return null;
                }
                frame = frames.Dequeue();
                // One slot is now free, so a reader waiting for space can continue.
                Monitor.PulseAll(frames);
            }
            // Raised after the lock is released, so handlers run without holding the queue.
            onPropertyChanged("BufferedData");
            onPropertyChanged("BufferPercentFull");
            return frame;
        }

        private void readFrames(WebResponse response)
        {
            try
            {
                // The wrapper makes each Read return a whole frame's bytes unless the stream ends.
                using (Stream stream = new ReadFullyStream(response.GetResponseStream()))
                {
                    Mp3Frame frame;
                    while (!stopping && (frame = Mp3Frame.LoadFromStream(stream)) != null)
                    {
                        // A new info object is made for the first frame and for each frame that
                        // IsSimilar rejects.
                        if (Mp3FileInfo == null || !Mp3FileInfo.IsSimilar(frame))
                        {
                            Mp3FileInfo = new Mp3FrameInfo(frame);
                            onPropertyChanged("Mp3FileInfo");
                        }
                        lock (frames)
                        {
                            // If stopping is set during the wait, this frame is still queued, and
                            // the outer loop then ends.
                            while (!stopping && frames.Count >= BufferCapacity)
                            {
                                Monitor.Wait(frames);
                            }
                            frames.Enqueue(frame);
                        }
                        onPropertyChanged("BufferedData");
                        onPropertyChanged("BufferPercentFull");
                        EventHandler<WaveInEventArgs> handler = DataAvailable;
                        if (handler != null)
                        {
                            // Handlers run on the reader thread, after the frame is already
                            // queued.
                            handler(this, new WaveInEventArgs(frame.RawData, frame.FrameLength));
                        }
                    }
                }
            }
            catch (WebException)
            {
                // aborted by StopStreaming, or the server went away
            }
            catch (IOException)
            {
            }
            finally
            {
                // Runs however reading ends (stream exhausted, aborted or failed), so the response
                // is closed and IsListening returns to false.
                response.Close();
                setListening(false);
            }
        }

        private void setListening(bool value)
        {
            // PropertyChanged for IsListening fires only on a real change.
            if (IsListening != value)
            {
                IsListening = value;
                onPropertyChanged("IsListening");
            }
        }

        private void onPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        /// <summary>
        /// A network stream whose reads wait for all the bytes asked for (Mp3Frame reads a frame
        /// with one Read call), until the stream ends.
        /// </summary>
        private class ReadFullyStream : Stream
        {
            private readonly Stream source;
            private long position;

            public ReadFullyStream(Stream source)
            {
                this.source = source;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            /// <summary>
            /// A live stream has no known length.
            /// </summary>
            public override long Length { get { throw new NotSupportedException(); } }

            /// <summary>Bytes read so far.</summary>
            public override long Position
            {
                get { return position; }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int total = 0;
                int read;
                // A network Read may return fewer bytes than asked, so this loops. It returns less
                // than count only when the source ends. E.g. asking for 417 bytes with 300 then
                // 117 arriving returns 417 after two reads.
                while (total < count && (read = source.Read(buffer, offset + total, count - total)) > 0)
                {
                    total += read;
                }
                // Position counts only the bytes actually delivered.
                position += total;
                return total;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing this wrapper also disposes the response stream it wraps.
                    source.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
