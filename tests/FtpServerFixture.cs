using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on a free loopback port, serving a temporary folder to ftpuser/secret,
    /// shared by every FTP test and ended after them.
    /// </summary>
    public sealed class FtpServerFixture : IDisposable
    {
        private readonly Process _process;

        public string Folder { get; } = Directory.CreateTempSubdirectory("ftp").FullName;
        public int Port { get; }
        public string Url => "ftp://127.0.0.1:" + Port;

        public FtpServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
            foreach (var arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w", "-d", Folder, "-u", "ftpuser", "-P", "secret" })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            // Its log goes to standard error, which is drained so that it never blocks.
            _process.BeginErrorReadLine();

            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", Port);
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Tests that share the FTP server, the working folder, environment variables or the relay's
    /// static tables run here, one at a time.
    /// </summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection : ICollectionFixture<FtpServerFixture>
    {
    }
}
