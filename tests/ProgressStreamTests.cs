/*
 * Runs the example without a table so the files are wrapped in ProgressStream, then checks copied
 * bytes, exit code and printed progress for full, unknown and short sizes; one test checks CanSeek
 * in-process.
 */
using System.IO;
using Xunit;

namespace nscb_mtp.Tests
{
    public class ProgressStreamTests
    {
        [Fact]
        public void SendCopiesTheFileAndEndsTheProcessAfterTheLastRead()
        {
            Example example = new Example();
            string source = example.File("source", 300000);
            byte[] target = example.Run("send", source, Path.Combine(example.Folder, "target"));
            // Send expects exit code 1: the stream ends the child process on the read after the
            // last chunk, after printing the completion lines.
            Assert.Equal(1, example.ExitCode);
            Assert.Equal(File.ReadAllBytes(source), target);
            Assert.Contains("300000 bytes of 300000 - 100%", example.Output);
            Assert.Contains("took:", example.Output);
            Assert.Contains("2. Transfer completed", example.Output);
            Assert.Contains("3. Please Wait while DBI finishes the installation or transfer", example.Output);
        }

        [Fact]
        public void ReceiveWritesTheFileAndReturns()
        {
            Example example = new Example();
            string source = example.File("source", 300000);
            byte[] target = example.Run("receive", source, Path.Combine(example.Folder, "target"));
            // With the full size no write follows the one that reaches 300000, so Main returns and
            // the exit code is 0.
            Assert.Equal(0, example.ExitCode);
            Assert.Equal(File.ReadAllBytes(source), target);
            Assert.Contains("300000 bytes of 300000 - 100%", example.Output);
        }

        [Fact]
        public void AnUnknownSizePrintsProgressButNeverEnds()
        {
            Example example = new Example();
            string source = example.File("source", 8000000);
            // A size of -1 is unknown: progress reads "of unknown", no completion line is printed
            // and the process returns with 0.
            byte[] target = example.Run("send", source, Path.Combine(example.Folder, "target"), "-1");
            Assert.Equal(0, example.ExitCode);
            Assert.Equal(File.ReadAllBytes(source), target);
            Assert.Contains("bytes of unknown", example.Output);
            Assert.DoesNotContain("Transfer completed", example.Output);
        }

        [Fact]
        public void TheProcessEndsOnTheWriteAfterTheOneThatReachedTheSize()
        {
            Example example = new Example();
            string source = example.File("source", 300000);
            // Size 100000 is reached before the 300000-byte copy is done, so a later write ends
            // the process with code 1 and nothing after the completion line.
            example.Run("receive", source, Path.Combine(example.Folder, "target"), "100000");
            Assert.Equal(1, example.ExitCode);
            Assert.EndsWith("2. Transfer completed\n", example.Output);
        }

        [Fact]
        public void CanSeekFollowsTheWrappedStreamUnlessTurnedOff()
        {
            Assert.True(new ProgressStream(new MemoryStream()).CanSeek);
            // False as the fourth argument turns CanSeek off even over a seekable MemoryStream.
            Assert.False(new ProgressStream(new MemoryStream(), -1, null, false).CanSeek);
        }
    }
}
