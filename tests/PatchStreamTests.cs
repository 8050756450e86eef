/*
 * Runs the example with a pipe-separated table that puts a 150000-byte local file before a
 * 300000-byte source, then checks target bytes, exit code and progress; one test builds
 * PatchStream in-process.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace nscb_mtp.Tests
{
    public class PatchStreamTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temp folder and random
        /// files.
        /// </summary>
        Example example = new Example();
        string source;
        string local;

        public PatchStreamTests()
        {
            source = example.File("source", 300000);
            local = example.File("local", 150000);
        }

        string Table(string size)
        {
            string path = Path.Combine(example.Folder, "table.csv");
            // Step 1 serves the source from offset 16, so its target size is 300000 - 16 = 299984,
            // and the whole transfer is 150000 + 299984 = 449984 bytes.
            File.WriteAllText(path, "step|filepath|size|targetsize|off1|off2\n" +
                "0|" + local + "|" + size + "|150000|0|150000\n" +
                "1|" + source + "|300000|299984|16|300000\n");
            return path;
        }

        [Fact]
        public void PatchedSendServesTheLocalPartThenTheWrappedStreamFromItsOffset()
        {
            byte[] target = example.Run("send", source, Path.Combine(example.Folder, "target"), "449984", Table("150000"));
            // Exit code 1 is expected because the stream ends the child process after the last
            // read, once the target holds all bytes.
            Assert.Equal(1, example.ExitCode);
            Assert.Equal(File.ReadAllBytes(local).Concat(File.ReadAllBytes(source).Skip(16)), target);
            Assert.Contains("Transferring 449984 bytes of 449984 - 100%", example.Output);
            Assert.Contains("2. Transfer completed", example.Output);
            Assert.Contains("3. Please Wait while DBI finishes the installation", example.Output);
        }

        [Fact]
        public void ReceiveWritesTheFileAndReturns()
        {
            byte[] target = example.Run("receive", source, Path.Combine(example.Folder, "target"), "300000", Table("150000"));
            Assert.Equal(0, example.ExitCode);
            Assert.Equal(File.ReadAllBytes(source), target);
            Assert.Contains("Transferring 300000 bytes of 300000 - 100%", example.Output);
        }

        [Fact]
        public void AFieldThatIsNotANumberFailsTheConstruction()
        {
            // Only the constructor runs here, so the FormatException shows the table's size field
            // is parsed when the stream is built.
            Assert.Throws<FormatException>(() => new PatchStream(new MemoryStream(), Table("x"), 300000));
        }
    }
}
