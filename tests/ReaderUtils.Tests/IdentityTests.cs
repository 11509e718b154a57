/*
 * Starts the built example in a separate dotnet process with the info job, which makes the example
 * the entry assembly, and compares its whole output. The expected GUID is the example's assembly
 * Guid in upper case.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ReaderUtils.Tests {
    public class IdentityTests {
        [Fact]
        public void ReaderHelperReadsTheEntryAssembly() {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReaderUtils.Example.dll"));
            info.ArgumentList.Add("info");
            using (var example = Process.Start(info)) {
                // Reading the output before WaitForExit keeps a full pipe from stalling the child
                // process.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Equal("AppName: ReaderUtils Example\nAppVersion: 1.2.3.0\nAppGuid: 3F6B2C1E-7D4A-4B8E-9A21-5C0D8E7F4A19\n" +
                    "AppDescription: Runs each job of ReaderUtils from the command line\nCompanyName: Super Ticker\nIP: " +
                    ReaderHelper.GetMyIPaddress() + "\n", output);
            }
        }
    }
}
