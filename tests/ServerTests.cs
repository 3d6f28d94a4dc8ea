/*
 * Runs the built server as a separate dotnet process from a temporary working folder and reads its
 * console output. The first test seeds a plain config file, then checks the trial notice, the
 * relay self-test, the relay port, the address written to the fixture's FTP folder and the
 * rewritten config. The second test forces an expired trial and expects exit code 3 before any
 * relay output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RemoteLibrary;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>Starts the built RemoteViewer from its own output folder, as a user does.</summary>
    [Collection("Serial")]
    public class ServerTests
    {
        /// <summary>
        /// The dll path comes from the assembly metadata entry RemoteViewerDll. Single throws if
        /// there is no such entry or more than one.
        /// </summary>
        private static readonly string ServerDll = typeof(ServerTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RemoteViewerDll").Value;

        private readonly FtpServerFixture _ftp;

        public ServerTests(FtpServerFixture ftp)
        {
            _ftp = ftp;
        }

        private static Process Start(string workingFolder, string trialDays = null)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingFolder, RedirectStandardOutput = true };
            start.ArgumentList.Add(ServerDll);
            // RV_TRIAL_DAYS is set only when a value is given; otherwise the process inherits the
            // variable.
            if (trialDays != null)
                start.Environment["RV_TRIAL_DAYS"] = trialDays;
            return Process.Start(start);
        }

        [Fact]
        public async Task Start_RunsTheRelayAndPublishesItsAddress()
        {
            string folder = Directory.CreateTempSubdirectory("rv").FullName;
            string config = Path.Combine(folder, "Config", "Server.cfg");
            // A port field of 0 makes the relay bind a free port, which the test reads from the
            // relay's log line.
            string saved = $"Introducer.txt;0;{_ftp.Url};ftpuser;secret;";
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, saved);

            using var server = Start(folder);
            try
            {
                var output = new StringBuilder();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                string line;
                // Reading stops at the "Saved server info" line or at end of output (null). The 60
                // s token cancels a read if the server stalls.
                do
                {
                    line = await server.StandardOutput.ReadLineAsync(timeout.Token);
                    output.AppendLine(line);
                } while (line != null && !line.StartsWith("Saved server info"));

                string text = output.ToString();
                Assert.Contains("TRIAL", text);
                Assert.Matches(@"UdpRelay self-test: .* => OK", text);
                string port = Regex.Match(text, @"\[relay\] UDP media relay on 0\.0\.0\.0:(\d+)").Groups[1].Value;
                Assert.NotEqual("", port);
                // The published text is the configured public IP and the relay port; with the test
                // settings that IP is 127.0.0.1.
                Assert.Equal("127.0.0.1:" + port, File.ReadAllText(Path.Combine(_ftp.Folder, "Introducer.txt")));
                // The plain file seeded above has been rewritten through EncryptDecrypt.
                Assert.Equal(REGISTRY.EncryptDecrypt(saved), File.ReadAllText(config));
            }
            finally
            {
                // The server sleeps forever after starting, so it has to be killed.
                server.Kill();
                server.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ExpiredTrial_ExitsWithCodeThree_BeforeTheRelay()
        {
            // ReadToEnd returns once the process closes its output, which happens when it exits.
            using var server = Start(Path.GetTempPath(), "0");
            string text = server.StandardOutput.ReadToEnd();
            server.WaitForExit();

            Assert.Contains("TRIAL EXPIRED", text);
            Assert.DoesNotContain("[relay]", text);
            // The relay never starts, so no "[relay]" line appears and the exit code is 3.
            Assert.Equal(3, server.ExitCode);
        }
    }
}
