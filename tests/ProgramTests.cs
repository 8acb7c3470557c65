/*
 * Starts the built service as a separate Mono process and judges it only by its console output and
 * exit code. Each test first writes its own devices file, which the process enumerates as its
 * plugged-in devices. One test checks that the service prints its named-pipe endpoint and a ready
 * marker and then keeps running. The other checks that a device line the enumeration cannot parse
 * ends the process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GalveMex.UsbHostService.Tests
{
    /// <summary>
    /// Runs the built program under Mono, as the README starts it.
    /// </summary>
    public class ProgramTests
    {
        private static Process StartProgram(string devices)
        {
            var devicesFile = Path.GetTempFileName();
            File.WriteAllText(devicesFile, devices);
            var startInfo = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UsbHostService.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The process inherits this variable and reads its plugged-in devices from that file.
            startInfo.EnvironmentVariables["USBHOST_DEVICES"] = devicesFile;
            return Process.Start(startInfo);
        }

        [Fact]
        public void Start_opens_the_endpoint_and_keeps_running()
        {
            using (var program = StartProgram("0483 5750 Main Board\n"))
            {
                var output = "";
                string line;
                // The loop stops at the ready marker, or with line null if the process closes its
                // output first.
                while ((line = program.StandardOutput.ReadLine()) != null && line != "[SERVICE_READY]")
                    output += line + "\n";
                // WaitForExit returning false means the process was still alive after one second.
                var keptRunning = !program.WaitForExit(1000);
                program.Kill();

                Assert.Equal("[SERVICE_READY]", line);
                Assert.Contains("net.pipe://localhost/GalveMex/UsbHostService", output);
                Assert.True(keptRunning);
            }
        }

        [Fact]
        public void A_USB_library_fault_ends_the_program_with_exit_code_1()
        {
            // "not a device" does split into three parts, but uint.Parse of "not" as hex throws a
            // FormatException during enumeration.
            using (var program = StartProgram("0483 5750 Main Board\nnot a device\n"))
            {
                // ReadToEnd returns only once the process closes its standard output, so the whole
                // output is captured before the exit code is read.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                Assert.Equal(1, program.ExitCode);
                Assert.Contains("USB library has thrown an exception.", output);
            }
        }
    }
}
