/*
 * Feeds a transfer from a spliced source. The constructor loads a pipe-separated table into
 * parallel lists. Read first serves bytes from the file named in the first row, then switches to
 * the wrapped stream at an offset taken from the second row. Read and Write both add to one
 * running byte count, which drives a throttled console progress line. Once a known total size has
 * been reached on two calls, they print a completion message and end the process with exit code 1,
 * while the other members forward to the wrapped stream.
 */
using System;
using System.IO;
using MediaDevices;
using System.Collections.Generic;

namespace nscb_mtp
{
    public class PatchStream: Stream
    {
        private Stream stream;
        private long copiedSize;
        private long filesize;
        private MediaDevice device;
        /// <summary>
        /// Parallel lists with one entry per data row of the table, in file order, where index 0 is
        /// the first row after the header. Read uses only lfilepath[0], loff2[0] and loff1[1].
        /// </summary>
        private List<int> lstep = new List<int>();
        private List<string> lfilepath = new List<string>();
        private List<long> lsize = new List<long>();
        private List<long> ltargetsize = new List<long>();
        private List<int> loff1 = new List<int>();
        private List<int> loff2 = new List<int>();
        private string csvfile;
        /// <summary>
        /// Countdown between progress lines. It drops by one on each call, a line is printed when
        /// it reaches 0 and it is then reset to 50, so one line appears every 51 calls. It is set
        /// to -1 once the known size is reached.
        /// </summary>
        private int test = 50;
        /// <summary>
        /// Counts the calls made while test is negative; the second such call ends the process.
        /// </summary>
        private int trigger = 0;
        /// <summary>
        /// Holds 0 while serving from the file of the first row and 1 after the switch to the
        /// wrapped stream; it never returns to 0.
        /// </summary>
        private int step = 0;
        private int switched = 0;
        private long prsize = 0;

        /// <summary>
        /// A filesize of -1 means the total is unknown. In that case Length falls back to the
        /// wrapped stream and the completion exit never fires. The whole table is parsed here, so a
        /// missing file or a malformed row throws from the constructor.
        /// </summary>
        public PatchStream(Stream stream, string csvfile, long filesize = -1, MediaDevice device = null)
        {
            this.stream = stream;
            this.copiedSize = 0;
            this.filesize = filesize;
            this.csvfile = csvfile;
            this.device = device;

            using (StreamReader sr = new StreamReader(csvfile))
            {
                int count = 0;
                while (!sr.EndOfStream)
                {

                    // The first line is treated as a header and discarded. Each later line needs
                    // at least six pipe-separated fields: fewer raise IndexOutOfRangeException,
                    // and an empty line fails when field 0 is parsed.
                    if (count != 0)
                    {
                        string[] fields = sr.ReadLine().Split('|');
                        // Field 0 is parsed as a 16-bit value, so a step outside -32768 to 32767
                        // throws OverflowException.
                        lstep.Add(Int16.Parse(fields[0]));
                        lfilepath.Add(fields[1]);
                        lsize.Add(Int64.Parse(fields[2]));
                        ltargetsize.Add(Int64.Parse(fields[3]));
                        loff1.Add(Int32.Parse(fields[4]));
                        loff2.Add(Int32.Parse(fields[5]));
                    }

                    else
                    {
                        sr.ReadLine();

                    }

                    count++;
                }
            }
        }

        public Stream BaseStream
        {
            get { return stream; }
        }

        public long CopiedSize
        {
            get { return copiedSize; }
        }

        public override bool CanRead
        {
            get
            {
                return (stream.CanRead);
            }
        }

        /// <summary>
        /// Reports the stream as not seekable, even though Position and Seek are forwarded to the
        /// wrapped stream.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return stream.CanTimeout; }
        }

        public override bool CanWrite
        {
            get
            {
                return (stream.CanWrite);
            }
        }

        public override long Length
        {
            get
            {
                if (filesize != -1)
                    return filesize;
                else
                    return stream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return stream.Position;
            }
            set
            {
                stream.Position = value;
            }
        }

        public override int ReadTimeout
        {
            get
            {
                return stream.ReadTimeout;
            }
            set
            {
                stream.ReadTimeout = value;
            }
        }


        public override int WriteTimeout
        {
            get
            {
                return stream.WriteTimeout;
            }
            set
            {
                stream.WriteTimeout = value;
            }
        }

        public override void Close()
        {
            stream.Close();
        }

        public override void Flush()
        {
            stream.Flush();
        }

        /// <summary>
        /// Echoes offset and count on every call. The step switch is tested before reading, so a
        /// read that starts below loff2[0] is served entirely from the file even if it ends past
        /// that offset. The first call needs at least one data row, and the first read after the
        /// switch needs at least two.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            Console.Write(offset.ToString() + "\n");
            Console.Write(count.ToString() + "\n");
            int r = 0;
            // Example: with loff2[0] at 4096, calls keep reading the file until copiedSize is 4096
            // or more on entry, and the next call reads the wrapped stream instead.
            if (copiedSize >= loff2[0] & step == 0)
                step = 1;
            if (step == 0)
            {
                // The file is reopened on each call and positioned at copiedSize, so its bytes are
                // delivered in order from 0 without holding a handle between calls. A return of 0
                // at end of file leaves copiedSize unchanged.
                using (FileStream fs = File.OpenRead(lfilepath[0]))
                {
                    fs.Position = copiedSize;
                    r = fs.Read(buffer, offset, count);
                    copiedSize += r;
                    Console.Write(r.ToString() + "\n");
                    Console.Write(copiedSize.ToString() + "\n");
                }
            }
            else if (step == 1)
            {
                if (switched == 0)
                {
                    switched = 1;
                    // Records copiedSize at the switch, which is the base for the position below.
                    prsize = copiedSize;
                }
                // The wrapped stream is read from the number of bytes read since the switch plus
                // loff1[1], into the caller's buffer. For example, prsize 1000, copiedSize 1500
                // and loff1[1] 16 give position 516.
                stream.Position = copiedSize - prsize + loff1[1];
                r = stream.Read(buffer, offset, count);
                copiedSize += r;
            }
            if (test == 0)
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize) * 100;
                    // Rounds to two decimals: 1234 of 5000 bytes gives 24.68.
                    float percentageok = (float)Math.Round(percentage * 100) / 100;
                    Console.Write("\r   Transferring {0} bytes of {1} - {2}%", copiedSize, filesize, percentageok);
                }
                else
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                test = 50;
            }
            else
                test -= 1;
            // Reaching or passing the known size prints a final line and sets test negative, so
            // the trigger block below also runs on this call and sets trigger to 1. Trigger
            // reaches 2 on the next call that still finds the size reached.
            if (filesize != -1 & copiedSize >= filesize)
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize) * 100;
                    float percentageok = (float)Math.Round(percentage * 100) / 100;
                    Console.Write("\r   Transferring {0} bytes of {1} - {2}%", copiedSize, filesize, percentageok);
                }
                else
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                test = -1;
            }
            if (test < 0)
            {
                trigger += 1;
                if (trigger == 2)
                {
                    if (filesize != -1)
                    {
                        float percentage = ((float)copiedSize / (float)filesize) * 100;
                        float percentageok = (float)Math.Round(percentage * 100) / 100;
                        Console.Write("\r   Transferring {0} bytes of {1} - {2}", copiedSize, filesize, percentageok.ToString() + "%   ");
                    }
                    else
                        Console.Write("\r   Transferred {0} bytes {1}", copiedSize, "         ");
                    Console.Write("\n2. Transfer completed\n");
                    Console.Write("\r{0}", "3. Please Wait while DBI finishes the installation");
                    // Ends the whole process with code 1 from inside Read, so the caller never
                    // gets this call's return value.
                    System.Environment.Exit(1);
                }
            }
            return r;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        /// <summary>
        /// Passes writes straight to the wrapped stream and counts the requested bytes, then
        /// applies the same progress and exit logic as Read. Unlike Read, it disposes the wrapped
        /// stream before the process exits.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            copiedSize += count;
            if (test == 0)
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize) * 100;
                    float percentageok = (float)Math.Round(percentage * 100) / 100;
                    Console.Write("\r   Transferring {0} bytes of {1} - {2}%", copiedSize, filesize, percentageok);
                }
                else
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                test = 50;
            }
            else
                test -= 1;
            if (filesize != -1 & copiedSize >= filesize)
            {
                if (filesize != -1)
                {
                    float percentage = ((float)copiedSize / (float)filesize) * 100;
                    float percentageok = (float)Math.Round(percentage * 100) / 100;
                    Console.Write("\r   Transferring {0} bytes of {1} - {2}%", copiedSize, filesize, percentageok);
                }
                else
                    Console.Write("\r   {0} bytes of {1}", copiedSize, "unknown");
                test = -1;
            }
            if (test < 0)
            {
                trigger += 1;
                if (trigger == 2)
                {
                    if (filesize != -1)
                    {
                        float percentage = ((float)copiedSize / (float)filesize) * 100;
                        float percentageok = (float)Math.Round(percentage * 100) / 100;
                        Console.Write("\r   Transferring {0} bytes of {1} - {2}", copiedSize, filesize, percentageok.ToString() + "%   ");
                    }
                    else
                        Console.Write("\r   Transferred {0} bytes {1}", copiedSize, "         ");
                    Console.Write("\n2. Transfer completed\n");
                    Console.Write("\r{0}", "3. Please Wait while DBI finishes the installation");
                    Dispose(true);
                    System.Environment.Exit(1);
                }
            }
            
        }

        /// <summary>
        /// The stream field is set to null in the finally block even if Close throws, so any member
        /// used afterwards that touches it fails with NullReferenceException.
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
