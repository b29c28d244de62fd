using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using CU;
using Xunit;

namespace TMon.Tests
{
    // Every test that sets TEMP or starts a process is here, so none of them run at the same time.
    public class ProcessTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string oldTemp = Environment.GetEnvironmentVariable("TEMP");

        public ProcessTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TEMP", oldTemp);
            Directory.Delete(temp, true);
        }

        int RunCollect()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TMon.Collect.exe")) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TEMP"] = temp;
            using (var collect = Process.Start(start))
            {
                collect.WaitForExit();
                return collect.ExitCode;
            }
        }

        string Result()
        {
            return File.ReadAllText(Path.Combine(temp, "cuResult.txt"));
        }

        [Fact]
        public void CollectWithoutExplorerWritesCurrentWindowsUser()
        {
            Assert.Equal(0, RunCollect());
            Assert.Equal(WindowsIdentity.GetCurrent().Name + "\r\n", Result());
        }

        [Fact]
        public void CollectWritesOwnerOfExplorer()
        {
            var explorerPath = Path.Combine(temp, "explorer");
            File.Copy("/bin/sleep", explorerPath);
            using (var explorer = Process.Start(new ProcessStartInfo(explorerPath, "60") { UseShellExecute = false }))
            {
                try
                {
                    Assert.Equal(0, RunCollect());
                    Assert.Equal(explorer.GetIdentity().Name + "\r\n", Result());
                }
                finally
                {
                    explorer.Kill();
                }
            }
        }

        [Fact]
        public void TokenCallsNameTheCurrentUser()
        {
            var current = Process.GetCurrentProcess();
            Assert.Equal(WindowsIdentity.GetCurrent().Name, current.GetIdentity().Name);
            // The tests run as root, as CI runs them.
            Assert.Equal(@"NT AUTHORITY\SYSTEM", current.GetOwner());
        }

        [Fact]
        public void WriteToTxtReplacesWhatWasWritten()
        {
            Environment.SetEnvironmentVariable("TEMP", temp);
            ProcessExtensions.WriteToTxt("first");
            ProcessExtensions.WriteToTxt("second");
            Assert.Equal("second\r\n", Result());
        }

        [Fact]
        public void WriteToTxtPrintsErrorForMissingFolder()
        {
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(temp, "missing"));
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                ProcessExtensions.WriteToTxt("lost");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("DirectoryNotFoundException", output.ToString());
        }
    }
}
