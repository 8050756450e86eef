/*
 * Wraps another stream, forwards reads, writes, seeks and length changes to it, and counts the
 * bytes that pass so it can print progress on one console line. Read and Write share a countdown
 * that prints a status line on one call in 51, and each of them marks completion once the counted
 * bytes reach the declared file size. On the call after completion, a final summary is printed and
 * the whole process ends with exit code 1. Speed and time figures are measured from when the
 * wrapper was constructed.
 */
using System;
using System.IO;
using MediaDevices;

namespace nscb_mtp
{
    /// <summary>
    /// This class wrapes a basic stream (like network stream etc.) and counts the number of byte
    /// that moved across it.</summary>
    public class ProgressStream : Stream
    {
        Stream stream;
        long copiedSize;
        long filesize;
        bool _seek_;
        MediaDevice device;

        /// <summary>
        /// A filesize of -1 means the size is unknown: Length then falls back to the wrapped
        /// stream, progress shows "unknown", and completion is never detected. Passing _seek_ as
        /// false hides seeking even when the wrapped stream supports it.
        /// </summary>
        public ProgressStream(Stream stream, long filesize=-1, MediaDevice device=null, bool _seek_=true)
        {
            this.stream = stream;
            this.copiedSize = 0;
            this.filesize = filesize; // In Bytes
            this.device = device;
            this._seek_ = _seek_;
        }

        public Stream BaseStream { get { return stream; } }
        public long CopiedSize { get { return copiedSize; } }
        public override bool CanRead { get { return stream.CanRead; } }
        public override bool CanSeek { get { if (!_seek_) { return false; } else { return stream.CanSeek; } } }
        public override bool CanTimeout { get { return stream.CanTimeout; } }
        public override bool CanWrite { get { return stream.CanWrite; } }
        /// <summary>
        /// Reports the declared size when one was given, so callers see the expected total even if
        /// the wrapped stream cannot report a length.
        /// </summary>
        public override long Length { get { if (filesize!=-1) { return filesize; } else { return stream.Length; } } }
        public override long Position { get { return stream.Position; } set { stream.Position = value; } }
        public override int ReadTimeout { get { return stream.ReadTimeout; } set { stream.ReadTimeout = value; } }
        public override int WriteTimeout { get { return stream.WriteTimeout; } set { stream.WriteTimeout = value; } }
        /// <summary>
        /// Countdown shared by Read and Write. It prints at 0 and then resets to 50, so one call in
        /// 51 prints. It is set to -1 once the total is reached, which switches on the ending path.
        /// </summary>
        int test = 50;
        /// <summary>
        /// Counts calls made while test is below zero. The call that reaches the total brings it to
        /// 1. The next call decrements test to -2, sees the total still reached, sets test back to
        /// -1, and brings trigger to 2, which ends the process.
        /// </summary>
        int trigger = 0;
        /// <summary>
        /// time0 is the start of all elapsed-time figures and is set when the object is built, not
        /// when the first byte moves.
        /// </summary>
        DateTime time0 = DateTime.Now, time1 = DateTime.Now;
        /// <summary>
        /// speed is in whole MiB per second and left is the remaining time in minutes.
        /// </summary>
        float speed = 0, left = 0;
        int left_min = 0, left_seconds = 0;


        public override void Close()
        {
            stream.Close();
        }

        public override void Flush()
        {
            stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var result = stream.Read(buffer, offset, count);
            // Counts the bytes the wrapped stream actually returned, which can be fewer than
            // count.
            copiedSize += result;
            if (test == 0)
            {
                if (filesize != -1)
                {
                    TimeSpan span = DateTime.Now.Subtract(time0);
                    float elapsedseconds = (float)span.TotalSeconds;
                    time1 = DateTime.Now;
                    // Example: 104857600 bytes after 10 seconds gives 10.
                    speed = (float)Math.Round(copiedSize / elapsedseconds /1024 / 1024);
                    // The byte difference is divided by 1024 twice as a long, so it becomes whole
                    // MiB before the float division. For example, 300 MiB left at 10 MiB/s gives
                    // 0.5 minutes.
                    float left0 = (filesize - copiedSize )/1024/1024/speed/60;
                    // Only a positive estimate at a speed above zero replaces the stored one.
                    // Otherwise the display keeps the previous value.
                    if (left0 > 0 && speed > 0) { left = left0; }
                    // Splits minutes into whole minutes and seconds: 2.5 becomes 2 min and 30 s.
                    left_min = (int)left;
                    double left_temp = (left - Math.Truncate(left)) * 60;
                    left_seconds = (int)left_temp;
                    float percentage = ((float)copiedSize / (float)filesize*100);
                    // Rounds to two decimals: 33.3333 becomes 3333.333, rounds to 3333, and prints
                    // as 33.33.
                    float percentageok = ((float)Math.Round(percentage * 100) / 100);
                    Console.Write("\r   {0} bytes of {1} - {2} - {3} - {4}", copiedSize, filesize, percentageok.ToString()+"%", speed.ToString()+" Mb/s", "left: "+left_min.ToString()+" min "+left_seconds.ToString()+" s   ");
                }
                else
                {
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                }
                test = 50;
            }
            else
            {
                test--;
            }

            // Prints a final progress line on the call that reaches or passes the total, then
            // marks completion for the ending path below.
            if ((filesize!=-1) && (copiedSize >= filesize))
            {
                if (filesize != -1)
                {
                    TimeSpan span = DateTime.Now.Subtract(time0);
                    float elapsedseconds = (float)span.TotalSeconds;
                    time1 = DateTime.Now;
                    speed = (float)Math.Round(copiedSize / elapsedseconds /1024 / 1024);
                    float left0 = (filesize - copiedSize )/1024/1024/speed/60;
                    // No bytes remain here, so left0 is zero, negative or NaN, and left keeps its
                    // last periodic estimate.
                    if (left0 > 0) { left = left0; }
                    left_min = (int)left;
                    double left_temp = (left - Math.Truncate(left)) * 60;
                    left_seconds = (int)left_temp;
                    float percentage = ((float)copiedSize / (float)filesize*100);
                    float percentageok = ((float)Math.Round(percentage * 100) / 100);
                    Console.Write("\r   {0} bytes of {1} - {2} - {3} - {4}", copiedSize, filesize, percentageok.ToString()+"%", speed.ToString()+" Mb/s", "left: "+left_min.ToString()+" min "+left_seconds.ToString()+" s   ");
                }
                else
                {
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                }
                test = -1;
            }

            if (test < 0)
            {
                trigger++;
                if (trigger == 2)
                {
                    if (filesize != -1)
                    {
                        // The summary reuses left_min and left_seconds to show total elapsed time,
                        // and the speed is the average over the whole declared size.
                        TimeSpan span = DateTime.Now.Subtract(time0);
                        float elapsedseconds = (float)span.TotalSeconds;
                        time1 = DateTime.Now;
                        float elapsedMinutes = elapsedseconds / 60;
                        left_min = (int)elapsedMinutes;
                        double left_temp = (elapsedMinutes-Math.Truncate(elapsedMinutes)) * 60;
                        left_seconds = (int)left_temp;
                        speed = (float)Math.Round(filesize / elapsedseconds /1024 / 1024);
                        float percentage = ((float)copiedSize / (float)filesize * 100);
                        float percentageok = ((float)Math.Round(percentage * 100) / 100);
                        Console.Write("\r   {0} bytes of {1} - {2} - {3} - at {4}", copiedSize, filesize, percentageok.ToString()+"%", "took: "+left_min.ToString()+" min "+left_seconds.ToString()+" s", speed.ToString()+" Mb/s   ");
                    }
                    else
                    {
                        Console.Write("\r   Transferred {0} bytes {1}", copiedSize, "     ");
                    }
                    Console.Write("\n2. Transfer completed\n");
                    Console.Write("\r{0}", "3. Please Wait while DBI finishes the installation or transfer");

                    // Ends the process right after printing, so this call never returns its byte
                    // count to the caller.
                    System.Environment.Exit(1);
                }
            }
            return result;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            // Counts the requested count after the wrapped write returns. Unlike Read, it prints
            // only the percentage, with no speed or time estimate.
            copiedSize += count;
                if (test == 0)
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize*100);
                    float percentageok = ((float)Math.Round(percentage * 100) / 100);
                    Console.Write("\r   {0} bytes of {1} - {2}", copiedSize, filesize, percentageok.ToString()+"%    ");
                }
                else
                {
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                }
                test = 50;
            }
            else
            {
                test--;
            }

            // Uses the same completion and countdown scheme as Read, so a write stream also ends
            // the process on the call after the total is reached.
            if ((filesize!=-1) && (copiedSize >= filesize)) 
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize*100);
                    float percentageok = ((float)Math.Round(percentage * 100) / 100);
                    Console.Write("\r   {0} bytes of {1} - {2}", copiedSize, filesize, percentageok.ToString()+"%    ");
                }
                else
                {
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                }
                test = -1;
            }

            if (test < 0)
            {
                trigger++;
                if (trigger == 2)
                {
                    if (filesize != -1)
                    {
                        float percentage = ((float)copiedSize / (float)filesize*100);
                        float percentageok = ((float)Math.Round(percentage * 100) / 100);
                        Console.Write("\r   {0} bytes of {1} - {2}", copiedSize, filesize, percentageok.ToString()+"%      ");
                    }
                    else
                    {
                        Console.Write("\r   Transferred {0} bytes of {1}", copiedSize, "     ");
                    }
                    Console.Write("\n2. Transfer completed\n");
                    System.Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Closes the wrapped stream only when called from Dispose, and clears the reference even
        /// if closing throws. After that, any forwarded member fails with a NullReferenceException.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && stream != null)
                    stream.Close();
            }
            finally
            {
                stream = null;
                base.Dispose(disposing);
            }
        }
    }
}
