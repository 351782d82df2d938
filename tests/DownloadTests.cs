/*
 * Runs the update provider against UpdateServer on loopback port 2003, with main, resource and
 * recovery folders under a new folder per test. The tests check downloads, stopping, both
 * overviews, restore, the test server's timestamp file, dev server detection and error reporting.
 * xUnit builds a new instance for each test and disposes it afterwards, so each test has its own
 * folders and its server is stopped before the next one binds the port. DownloadFrom replaces the
 * server with one scripted connection, for replies the server never sends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UpdateServerStandIn;
using Xunit;

namespace PRIRAVIO.Lineage1.Tests
{
    /// <summary>
    /// Jobs against the update server stand-in, started in this process on its fixed port: the tests
    /// of this class run one after another.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so every test instance gets a new folder to serve from.
        /// </summary>
        private string m_served = Launcher.MakeFolder();
        private UpdateServer m_server;

        /// <summary>
        /// None of the three folders has to exist, because the server lists a missing folder as
        /// empty; a test writes only the lists it needs.
        /// </summary>
        private string Main
        {
            get { return Path.Combine(m_served, "main"); }
        }

        private string Res
        {
            get { return Path.Combine(m_served, "res"); }
        }

        private string Recovery
        {
            get { return Path.Combine(m_served, "recovery"); }
        }

        /// <summary>
        /// Tests that never call this leave m_server null, which Dispose allows for.
        /// </summary>
        private void Serve(bool isBrotli = false)
        {
            m_server = new UpdateServer(Main, Res, Recovery, isBrotli);
            m_server.Start();
        }

        /// <summary>
        /// Stop closes the listener and joins its thread, which frees port 2003 for the next test.
        /// </summary>
        public void Dispose()
        {
            m_server?.Stop();
        }

        /// <summary>
        /// A launcher whose game folder holds the timestamp files of day 1 and a server id.
        /// </summary>
        private Launcher NewLauncher(ServerType serverType = ServerType.LIVE_KOREA)
        {
            // The timestamp files all hold the value WriteFile returns for an empty day-1 file.
            // The server serves only files strictly newer than the requested timestamp, so a
            // served file written on day 1 is left out.
            Launcher launcher = new Launcher();
            launcher.Provider.SetServerType(serverType);
            launcher.Provider.SetUpdateHost("127.0.0.1");
            int day1 = Launcher.WriteFile(launcher.Folder, "day1", "");
            // A TEST server keeps its main timestamp in test_time.dat instead of time.dat.
            launcher.WriteInt(serverType == ServerType.TEST ? "test_time.dat" : "time.dat", day1);
            launcher.WriteInt("restime.dat", day1);
            launcher.WriteInt("serverid.dat", 1);
            return launcher;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadUnpacksBothListsAndKeepsTheNewestTimestamps(bool isBrotli)
        {
            // old.txt has the same day as time.dat and must not be served; the other files fall on
            // days 2 to 4.
            Launcher.WriteFile(Main, "old.txt", "not newer than time.dat", 1);
            Launcher.WriteFile(Main, "m.txt", "main file", 2);
            int newestMain = Launcher.WriteFile(Main, "data/deep/a.txt", "main file in a folder", 3);
            int newestRes = Launcher.WriteFile(Res, "sprite/s.spr", new string('s', 100000), 4);
            Serve(isBrotli);
            Launcher launcher = NewLauncher();

            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.True(launcher.Provider.IsEndDownload());
            Assert.Equal("main file", File.ReadAllText(launcher.PathOf("m.txt")));
            Assert.Equal("main file in a folder", File.ReadAllText(launcher.PathOf("data/deep/a.txt")));
            Assert.Equal(new string('s', 100000), File.ReadAllText(launcher.PathOf("sprite/s.spr")));
            Assert.False(File.Exists(launcher.PathOf("old.txt")));
            // No received compressed file may be left beside the unpacked ones.
            Assert.DoesNotContain(Directory.GetFiles(launcher.Folder, "*", SearchOption.AllDirectories), path => path.EndsWith(".gz") || path.EndsWith(".bro"));
            // Lists arrive oldest first, so time.dat ends with the day-3 timestamp, not the day-2
            // one.
            Assert.Equal(newestMain, launcher.ReadInt("time.dat"));
            Assert.Equal(newestRes, launcher.ReadInt("restime.dat"));
            // The resource file's report uses the wire name with a backslash, reaches the file's
            // full size and is file 1, because its list holds only that file.
            Assert.Contains(launcher.Downloads, info => info.message == "sprite\\s.spr" && info.currentOrderInCurrentItem == info.totalOrderInCurrentItem && info.currentOrderInTotalItems == 1);
            Assert.Empty(launcher.Errors());

            // A second run asks with the stored timestamps; nothing is newer, so no download
            // report is added and both timestamps stay as they were.
            int reports = launcher.Downloads.Count;
            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(FinishInfo.FinishState.DONE, launcher.Finishes.Last());
            Assert.Equal(reports, launcher.Downloads.Count);
            Assert.Equal(newestMain, launcher.ReadInt("time.dat"));
            Assert.Equal(newestRes, launcher.ReadInt("restime.dat"));
        }

        [Fact]
        public void StopDownloadEndsTheReadLoop()
        {
            Launcher.WriteFile(Main, "a.txt", "a", 2);
            Launcher.WriteFile(Main, "b.txt", "b", 3);
            Launcher.WriteFile(Main, "c.txt", "c", 4);
            Serve();
            Launcher launcher = NewLauncher();
            int before = launcher.ReadInt("time.dat");
            // Stops from inside the first progress report; the test expects only a.txt on disk, a
            // CANCELED finish and time.dat unchanged.
            launcher.Provider.SetDownloadProgress(info => launcher.Provider.StopDownload());

            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(FinishInfo.FinishState.CANCELED, Assert.Single(launcher.Finishes));
            Assert.True(File.Exists(launcher.PathOf("a.txt")));
            Assert.False(File.Exists(launcher.PathOf("b.txt")) || File.Exists(launcher.PathOf("c.txt")));
            Assert.Equal(before, launcher.ReadInt("time.dat"));
        }

        [Fact]
        public void UpdateOverviewCountsServerFilesAndLocalPackFiles()
        {
            Launcher.WriteFile(Main, "m.txt", "new", 2);
            Launcher.WriteFile(Main, "data/d.dat", "new pack target", 2);
            Launcher.WriteFile(Main, "tile/t.til", "new pack target", 3);
            Launcher.WriteFile(Main, "ui/u.ui", "old pack target", 1);
            Launcher.WriteFile(Res, "sprite/s.spr", "new pack target", 2);
            Launcher.WriteFile(Res, "r.txt", "new", 2);
            Serve();
            Launcher launcher = NewLauncher();
            Launcher.WriteFile(launcher.Folder, "data/local.dat", "waiting to be packed");
            Launcher.WriteFile(launcher.Folder, "image/local.img", "waiting to be packed");
            Launcher.WriteFile(launcher.Folder, "sprite/local.spr", "waiting to be packed");

            // Expected downloads are 5: m.txt, data/d.dat and tile/t.til from main plus both
            // resource files, while ui/u.ui is day 1 and not newer. Expected packing files are 3 +
            // 3: the three local files waiting to be packed plus the three newer server files
            // under data, tile and sprite.
            LineageUpdateOverview overview = launcher.Provider.GetUpdateOverview();

            Assert.Equal(5, overview.DownloadFileCount);
            Assert.Equal(3 + 3, overview.PackingFileCount);
        }

        [Fact]
        public void RecoveryOverviewCountsTheRecoveryList()
        {
            Launcher.WriteFile(Recovery, "L.exe", "exe", 1);
            Launcher.WriteFile(Recovery, "bin/x.dll", "dll", 1);
            Launcher.WriteFile(Main, "m.txt", "main", 2);
            Serve();

            // Both recovery files count even though written on day 1; the main file does not.
            Assert.Equal(2, NewLauncher().Provider.GetRecoveryOverview().RecoveryFileCount);
        }

        [Fact]
        public void RestoreFetchesTheRecoveryListWithoutTimestampFiles()
        {
            Launcher.WriteFile(Recovery, "L.exe", "exe", 1);
            Launcher.WriteFile(Recovery, "bin/x.dll", "dll", 2);
            Launcher.WriteFile(Main, "m.txt", "main", 3);
            Serve();
            // A bare launcher with no timestamp or server id file, since restore needs none. The
            // server answers it from the recovery folder because its first request carries
            // timestamp 0.
            Launcher launcher = new Launcher();
            launcher.Provider.SetUpdateHost("127.0.0.1");

            launcher.Run(launcher.Provider.RestoreExecutableFiles);

            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.Equal("exe", File.ReadAllText(launcher.PathOf("L.exe")));
            Assert.Equal("dll", File.ReadAllText(launcher.PathOf("bin/x.dll")));
            Assert.False(File.Exists(launcher.PathOf("m.txt")) || File.Exists(launcher.PathOf("time.dat")));
            Assert.Empty(launcher.Errors());
        }

        [Fact]
        public void ATestServerReadsAndWritesTestTimeDat()
        {
            int newest = Launcher.WriteFile(Main, "m.txt", "main", 2);
            Serve();
            Launcher launcher = NewLauncher(ServerType.TEST);

            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.Equal(newest, launcher.ReadInt("test_time.dat"));
            Assert.False(File.Exists(launcher.PathOf("time.dat")));
        }

        [Fact]
        public void OnlyTheThreeDevServersAreDevServers()
        {
            L1UpdateProvider provider = new L1UpdateProvider();
            Assert.False(provider.IsDevServer());
            foreach (ServerType serverType in Enum.GetValues(typeof(ServerType)))
            {
                provider.SetServerType(serverType);
                Assert.Equal(serverType == ServerType.DEV_ALPHA || serverType == ServerType.DEV_BETA || serverType == ServerType.SANDBOX_BETA, provider.IsDevServer());
            }
        }

        [Fact]
        public void AMissingTimeDatOrServerIsRecorded()
        {
            Launcher launcher = NewLauncher();
            // Without time.dat the download fails to read a local file and reports no finish.
            File.Delete(launcher.PathOf("time.dat"));

            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(new[] { "FAIL_TO_READ_LOCAL_FILE" }, launcher.Errors());
            Assert.Empty(launcher.Finishes);

            // No server is started here, so the connection to port 2003 fails and the job finishes
            // with HALT.
            launcher = NewLauncher();
            launcher.Run(launcher.Provider.StartDownload);

            Assert.Equal(new[] { "CONNECTION_FAILURE_TO_SERVER" }, launcher.Errors());
            Assert.Equal(ExceptionCode.CONNECTION_FAILURE_TO_SERVER, launcher.Provider.GetLastError().GetCode());
            Assert.Equal(FinishInfo.FinishState.HALT, Assert.Single(launcher.Finishes));
        }

        /// <summary>
        /// Runs a download against one connection answered here, for replies the stand-in does not
        /// send; a connection the client has closed ends the reply.
        /// </summary>
        private Launcher DownloadFrom(Action<BinaryReader, BinaryWriter> reply)
        {
            // Binds the same port the provider connects to, so a test that uses this must not call
            // Serve.
            TcpListener listener = new TcpListener(IPAddress.Loopback, UpdateServer.UPDATE_PORT);
            listener.Start();
            Thread server = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        reply(new BinaryReader(client.GetStream()), new BinaryWriter(client.GetStream()));
                        // Holds the connection until the client sends a byte or closes it, so the
                        // client can read the whole reply first; an IOException from a reset
                        // connection is ignored.
                        client.GetStream().ReadByte();
                    }
                }
                catch (IOException)
                {
                }
            });
            server.Start();
            Launcher launcher = NewLauncher();

            launcher.Run(launcher.Provider.StartDownload);
            server.Join();
            listener.Stop();
            return launcher;
        }

        [Fact]
        public void ANameThatClimbsOutOfTheGameFolderIsRefused()
        {
            // One file whose name climbs out, then an empty resource list.
            string name = "escaped-" + Guid.NewGuid().ToString("N") + ".txt";
            byte[] wireName = Encoding.UTF8.GetBytes("..\\" + name);
            Launcher launcher = DownloadFrom((reader, writer) =>
            {
                // Consumes the four-byte timestamp request for the main list.
                reader.ReadInt32();
                writer.Write(IPAddress.HostToNetworkOrder(1));
                // 1 is the gzip byte and the name length takes one byte, as in the server's record
                // layout; the record then stops with no size or data.
                writer.Write(new byte[] { 1, (byte)wireName.Length });
                writer.Write(wireName);
                reader.ReadInt32();
                // Four zero bytes make an empty resource list in either byte order.
                writer.Write(0);
            });

            Assert.Equal(new[] { "FAIL_TO_CREATE_PATH" }, launcher.Errors());
            // The random name keeps files left by other runs from deciding this check.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(launcher.Folder), name)));
        }

        [Fact]
        public void AMainListThatHaltsIsReportedAsAHalt()
        {
            // A protocol version the client does not speak (2, server id 1), then an empty resource
            // list if one is asked for.
            Launcher launcher = DownloadFrom((reader, writer) =>
            {
                reader.ReadInt32();
                // 1 << 16 | 2 is 65538, so the count field carries -65538 in network order.
                writer.Write(IPAddress.HostToNetworkOrder(-(1 << 16 | 2)));
                // Fewer than four bytes means the client closed instead of asking for the resource
                // list, so no reply is written.
                if (reader.ReadBytes(4).Length == 4)
                {
                    writer.Write(0);
                }
            });

            Assert.Equal(FinishInfo.FinishState.HALT, Assert.Single(launcher.Finishes));
            Assert.Equal(new[] { "MISMATCH_PROTOCOL" }, launcher.Errors());
        }

        [Fact]
        public void AFieldThatArrivesInTwoPiecesIsReadWhole()
        {
            byte[] data = Encoding.UTF8.GetBytes("split");
            MemoryStream compressed = new MemoryStream();
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress, true))
            {
                gzip.Write(data, 0, data.Length);
            }
            Launcher launcher = DownloadFrom((reader, writer) =>
            {
                reader.ReadInt32();
                // The count 1 is sent as two bytes, a pause, then the other two, so the client's
                // first read of this field gets only part of it.
                writer.Write(new byte[] { 0, 0 });
                Thread.Sleep(200);
                // 0, 1 end the count; then 1 is gzip and 5 is the length of "s.txt".
                writer.Write(new byte[] { 0, 1, 1, 5 });
                writer.Write(Encoding.UTF8.GetBytes("s.txt"));
                writer.Write(IPAddress.HostToNetworkOrder((int)compressed.Length));
                writer.Write(compressed.ToArray());
                // Timestamp 7, which time.dat must hold after the run.
                writer.Write(IPAddress.HostToNetworkOrder(7));
                reader.ReadInt32();
                writer.Write(0);
            });

            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.Equal("split", File.ReadAllText(launcher.PathOf("s.txt")));
            Assert.Equal(7, launcher.ReadInt("time.dat"));
        }
    }
}
