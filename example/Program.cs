using System;
using System.IO;

namespace nscb_mtp
{
    /// <summary>
    /// Plays the MTP device's part, as no device is at hand: on send it reads the wrapped SOURCE
    /// as MediaDevice.UploadFile reads a stream, on receive it writes SOURCE into the wrapped
    /// TARGET as MediaDevice.DownloadFile writes into one.
    /// Usage: send|receive SOURCE TARGET [SIZE] [TABLE]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string source = args[1];
            string target = args[2];
            long filesize = args.Length > 3 ? Int64.Parse(args[3]) : new FileInfo(source).Length;
            string csvfile = args.Length > 4 ? args[4] : null;
            if (args[0] == "send")
            {
                // No write buffer: the stream ends the process on the read after the last chunk.
                using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1))
                {
                    Wrap(File.OpenRead(source), filesize, csvfile).CopyTo(output);
                }
            }
            else
            {
                Stream output = Wrap(File.Create(target), filesize, csvfile);
                using (FileStream input = File.OpenRead(source))
                {
                    input.CopyTo(output);
                }
                output.Dispose();
            }
        }

        static Stream Wrap(Stream stream, long filesize, string csvfile)
        {
            if (csvfile != null)
                return new PatchStream(stream, csvfile, filesize);
            return new ProgressStream(stream, filesize);
        }
    }
}
