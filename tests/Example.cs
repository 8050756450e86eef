using System;
using System.Diagnostics;
using System.IO;

namespace nscb_mtp.Tests
{
    /// <summary>
    /// Runs the built example as a child process, since the streams end the process they run in,
    /// on files in a temp folder of its own.
    /// </summary>
    public class Example
    {
        public string Folder = Directory.CreateTempSubdirectory().FullName;
        public int ExitCode;
        public string Output;

        public string File(string name, int length)
        {
            byte[] bytes = new byte[length];
            Random.Shared.NextBytes(bytes);
            string path = Path.Combine(Folder, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        public byte[] Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            return System.IO.File.ReadAllBytes(args[2]);
        }
    }
}
