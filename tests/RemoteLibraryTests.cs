/*
 * Tests for RemoteLibrary. They cover introducer upload and download against the fixture's FTP
 * server, FTP listing and deleting, ServerConfig values and environment overrides, secret
 * encoding, AppConfiguration, REGISTRY's transform, FileRW's config file, UDP relay pairing,
 * CpuUsage and FifoString. Classes in the Serial collection share the FtpServerFixture and run one
 * at a time because they touch process-wide state. CpuUsageTests and FifoStringTests sit outside
 * that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RemoteLibrary;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// Joining the Serial collection lets xunit pass the shared FtpServerFixture to the constructor
    /// and keeps these tests apart from the rest of that collection.
    /// </summary>
    [Collection("Serial")]
    public class FtpTests
    {
        private readonly FtpServerFixture _ftp;
        // The password is the "enc:" value of the test appsettings.json.
        private readonly string _user = ServerInfo.GetProperties(0), _password = ServerInfo.GetProperties(1);

        public FtpTests(FtpServerFixture ftp)
        {
            _ftp = ftp;
        }

        [Fact]
        public void Introducer_DownloadAddress_GivesBackWhatUploadInformationWrote()
        {
            // An empty folder argument targets the FTP root.
            Introducer.UploadInformation(_ftp.Url, "", "Introducer.txt", "127.0.0.1:1620", _user, _password);
            Assert.Equal("127.0.0.1:1620", Introducer.DownloadAddress(_ftp.Url, "", "Introducer.txt", _user, _password));

            // The subfolder is created directly in the fixture's folder on disk, not through FTP.
            Directory.CreateDirectory(Path.Combine(_ftp.Folder, "peers"));
            Introducer.UploadInformation(_ftp.Url, "peers", "PC1.txt", "127.0.0.1:1629", _user, _password);
            Assert.Equal("127.0.0.1:1629", Introducer.DownloadAddress(_ftp.Url, "peers", "PC1.txt", _user, _password));

            // A missing file gives back an empty string rather than an exception.
            Assert.Equal("", Introducer.DownloadAddress(_ftp.Url, "", "Missing.txt", _user, _password));
        }

        [Fact]
        public void Ftp_ListsDatesAndDeletesAnUploadedFile()
        {
            var ftp = new FTP(_ftp.Url, _user, _password);
            Directory.CreateDirectory(Path.Combine(_ftp.Folder, "live"));
            Introducer.UploadInformation(_ftp.Url, "live", "PC2.txt", "127.0.0.1:1600", _user, _password);

            // Lines of the detailed listing end with a space and the file name, so the match
            // includes the space.
            Assert.Contains(ftp.directoryListDetailed("live"), line => line.EndsWith(" PC2.txt"));
            Assert.NotEqual("", ftp.getFileCreatedDateTime("live/PC2.txt"));
            // A missing file gives an empty date string.
            Assert.Equal("", ftp.getFileCreatedDateTime("live/Missing.txt"));

            ftp.delete("live/PC2.txt");
            // After the delete, the same listing no longer has the file.
            Assert.DoesNotContain(ftp.directoryListDetailed("live"), line => line.EndsWith(" PC2.txt"));
        }
    }

    [Collection("Serial")]
    public class ServerConfigTests
    {
        [Fact]
        public void Values_ComeFromTheTestAppSettings()
        {
            // EnsureLoaded is called before any value is read. The expected values are those of
            // the test appsettings.
            ServerConfig.EnsureLoaded();
            Assert.True(ServerConfig.FtpEnabled);
            Assert.Equal(("ftpuser", "secret", "127.0.0.1"), (ServerInfo.GetProperties(0), ServerInfo.GetProperties(1), ServerInfo.GetProperties(2)));
            Assert.Equal(("2629", "2620"), (ServerInfo.GetProperties(3, 1), ServerConfig.Port(5)));
            Assert.Equal(("relay", "8", "true"), (ServerConfig.AppSetting("Name"), ServerConfig.AppSetting("MaxPeers"), ServerConfig.AppSetting("Verbose")));
            Assert.Equal(("test", "30", "false"), (ServerConfig.Setting("Mode"), ServerConfig.Setting("Timeout"), ServerConfig.Setting("Enabled")));
            // An unknown key gives null, not an empty string.
            Assert.Null(ServerConfig.AppSetting("Missing"));
        }

        [Fact]
        public void EnvironmentVariables_WinOverTheFile()
        {
            ServerConfig.EnsureLoaded();
            // One variable is set for each of the three lookups checked below, and each lookup
            // then returns the environment value instead of the file's.
            string[] names = { "RV_SVI_UserID", "RV_APP_Name", "RV_SET_Mode" };
            try
            {
                foreach (var name in names)
                    Environment.SetEnvironmentVariable(name, "from-env");
                Assert.Equal("from-env", ServerInfo.GetProperties(0));
                Assert.Equal("from-env", AppConfiguration.GetAppConfig("Name"));
                Assert.Equal("from-env", ServerConfig.Setting("Mode"));
            }
            finally
            {
                // Setting a variable to null removes it, so later tests see the file values again
                // even when an assertion failed.
                foreach (var name in names)
                    Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public void Secrets_DecodeToWhatWasEncoded_AndABadOneComesBackUnchanged()
        {
            // The round trip uses a space and a non-ASCII character.
            Assert.Equal("pa55 wörd", ServerConfig.DecodeSecret(ServerConfig.EncodeSecret("pa55 wörd")));
            // An "enc:" value that does not decode is returned exactly as given instead of
            // throwing.
            Assert.Equal("enc:not base64!", ServerConfig.DecodeSecret("enc:not base64!"));
        }

        [Fact]
        public void AppConfiguration_SetsAddsAndRemovesValues()
        {
            AppConfiguration.SetAppConfig("LastPeer", "PC1");
            Assert.Equal("PC1", AppConfiguration.GetAppConfig("LastPeer"));
            // Add on a key that already exists replaces its value.
            AppConfiguration.AddAppConfig("LastPeer", "PC2");
            Assert.Equal("PC2", AppConfiguration.GetAppConfig("LastPeer"));
            AppConfiguration.RemoveAppConfig("LastPeer");
            // A removed key reads back as null.
            Assert.Null(AppConfiguration.GetAppConfig("LastPeer"));
        }

        [Fact]
        public void EncryptDecrypt_HidesTheTextAndGivesItBack()
        {
            const string text = "Introducer.txt;1620;ftp://127.0.0.1;ftpuser;secret;";
            // EncryptDecrypt is its own inverse: applying it twice restores the text.
            string encrypted = REGISTRY.EncryptDecrypt(text);
            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, REGISTRY.EncryptDecrypt(encrypted));
        }
    }

    [Collection("Serial")]
    public class FileRWTests
    {
        /// <summary>
        /// Each of the five fields is followed by ';', so Split gives six entries with an empty
        /// last one, and [..5] keeps the five values.
        /// </summary>
        private const string Saved = "Introducer.txt;1620;ftp://127.0.0.1;ftpuser;secret;";

        /// <summary>Runs ConfigFile in a new working folder and puts the old one back.</summary>
        private static void InWorkingFolder(Action<string> test)
        {
            // The current directory is process-wide, so it is put back in finally.
            string previous = Directory.GetCurrentDirectory();
            string folder = Directory.CreateTempSubdirectory("rv").FullName;
            try
            {
                Directory.SetCurrentDirectory(folder);
                // The file is expected under a Config subfolder of the new working folder.
                test(Path.Combine(folder, "Config", "Server.cfg"));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }

        private static string[] ConfigFile(params string[] values)
        {
            // Passing array elements by ref means the values ConfigFile reads back land in the
            // returned array.
            FileRW.ConfigFile("Server.cfg", ref values[0], ref values[1], ref values[2], ref values[3], ref values[4]);
            return values;
        }

        [Fact]
        public void FirstRunSavesTheValuesEncrypted_LaterRunsReadThemBack()
        {
            InWorkingFolder(file =>
            {
                string[] first = Saved.Split(';')[..5];
                // A clone is passed so that first keeps the expected values.
                Assert.Equal(first, ConfigFile((string[])first.Clone()));
                // The first run writes the five values, each followed by ';', after applying
                // EncryptDecrypt.
                Assert.Equal(REGISTRY.EncryptDecrypt(Saved), File.ReadAllText(file));

                // A later run with different arguments still returns the saved values.
                Assert.Equal(first, ConfigFile("Other.txt", "1", "ftp://127.0.0.2", "other", "other"));
            });
        }

        [Fact]
        public void APlainSixFieldFile_IsReadAsItIsAndRewrittenEncrypted()
        {
            InWorkingFolder(file =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // A plain, unencrypted file is planted here.
                File.WriteAllText(file, Saved);
                Assert.Equal(Saved.Split(';')[..5], ConfigFile("Other.txt", "1", "ftp://127.0.0.2", "other", "other"));
                Assert.Equal(REGISTRY.EncryptDecrypt(Saved), File.ReadAllText(file));
            });
        }
    }

    [Collection("Serial")]
    public class UdpRelayTests
    {
        [Fact]
        public void SelfTest_IsOk()
        {
            Assert.EndsWith("=> OK", UdpRelay.SelfTest());
        }

        private static Socket Peer()
        {
            // The 2000 ms receive timeout makes a Receive with no reply throw SocketException
            // instead of hanging.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 2000 };
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return socket;
        }

        /// <summary>magic "RSU1", type 0 (allocate), token length, token.</summary>
        private static byte[] Allocate(string token)
        {
            // For "relay-test-token", which has 16 characters, the datagram is 4 + 1 + 1 + 16 = 22
            // bytes.
            return Encoding.ASCII.GetBytes("RSU1").Concat(new byte[] { 0, (byte)token.Length }).Concat(Encoding.ASCII.GetBytes(token)).ToArray();
        }

        private static byte[] Receive(Socket socket)
        {
            var buffer = new byte[2048];
            // The buffer is trimmed to the length of the datagram received.
            return buffer[..socket.Receive(buffer)];
        }

        [Fact]
        public void Relay_PairsTwoPeersOfAnAuthorizedToken_AndForwardsBetweenThem()
        {
            // Port 0 binds a free port, which is read back through UdpRelay.Port.
            UdpRelay.Start(0);
            var relay = new IPEndPoint(IPAddress.Loopback, UdpRelay.Port);
            const string token = "relay-test-token";
            // Only this token is authorized; the stranger's token below never is.
            UdpRelay.Authorize(token);
            using var a = Peer();
            using var b = Peer();

            a.SendTo(Allocate(token), relay);
            byte[] ack = Receive(a);
            // The reply's byte right after the four-byte magic is 1.
            Assert.Equal(1, ack[4]);
            // The checked byte sits 8 bytes past the echoed token, at 6 + 16 + 8 = 30 for this
            // token. It is 0 for the first peer and 1 for the second.
            Assert.Equal(0, ack[6 + token.Length + 8]);
            b.SendTo(Allocate(token), relay);
            Assert.Equal(1, Receive(b)[6 + token.Length + 8]);

            // Once the peers are paired, plain datagrams from one arrive unchanged at the other,
            // in both directions.
            a.SendTo(new byte[] { 0, 1, 2, 3, 4 }, relay);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, Receive(b));
            b.SendTo(new byte[] { 0, 9, 8, 7 }, relay);
            Assert.Equal(new byte[] { 0, 9, 8, 7 }, Receive(a));
            // The self-test shares the relay's tables and must leave this pair's mappings alone.
            UdpRelay.SelfTest();
            // Forwarding still works after the self-test.
            a.SendTo(new byte[] { 0, 5, 6, 7 }, relay);
            Assert.Equal(new byte[] { 0, 5, 6, 7 }, Receive(b));

            using var stranger = Peer();
            stranger.SendTo(Allocate("not-authorized"), relay);
            // The relay sends no reply, so Receive times out after 2 s and throws.
            Assert.Throws<SocketException>(() => Receive(stranger));
        }
    }

    public class CpuUsageTests
    {
        [Fact]
        public void GetUsage_IsMinusOneFirst_ThenAPercentage()
        {
            var usage = new CpuUsage();
            // The first call returns -1, and a later call returns a value from 0 to 100.
            Assert.Equal(-1, usage.GetUsage());
            Thread.Sleep(50);
            Assert.InRange(usage.GetUsage(), (short)0, (short)100);
        }
    }

    public class FifoStringTests
    {
        [Fact]
        public void PopTakesOneEntry_PeekAtLeavesIt_OutOfRangeGivesNull()
        {
            var list = new FifoString();
            foreach (var value in new[] { "a", "b", "c" })
                list.Push(value);

            // PeekAt keeps push order. Pop(1) removes the middle entry and shifts "c" down to
            // index 1.
            Assert.Equal("b", list.PeekAt(1));
            Assert.Equal("b", list.Pop(1));
            Assert.Equal(("a", "c", 2), (list.PeekAt(0), list.PeekAt(1), list.Count));
            // With two entries left, index 2 is out of range, so Pop returns null; a negative
            // index gives null too.
            Assert.Null(list.Pop(2));
            Assert.Null(list.PeekAt(-1));
            list.Clear();
            Assert.Equal(0, list.Count);
        }
    }
}
