// Stand-in for the game's update server: a plain program that lets the library's code run here, not
// a rebuild of that server. It listens on 127.0.0.1, port 2003, serves one connection after another
// and answers, over the protocol the library speaks, from three folders given at its start: the
// main list, the resource list and the recovery list. A file's name on the wire is its path inside
// its folder with '\' between folders, its timestamp its last-write time in Unix seconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrotliSharpLib;

namespace UpdateServerStandIn
{
    public class UpdateServer
    {
        public const int UPDATE_PORT = 2003;
        private const byte COUNT_REQUEST = 0xFF;
        private const byte BROTLI = 0;
        private const byte GZIP = 1;

        private class ServedFile
        {
            public string Name;
            public string Path;
            public int Timestamp;
        }

        private string m_mainFolder;
        private string m_resFolder;
        private string m_recoveryFolder;
        private bool m_isBrotli;
        private TcpListener m_listener;
        private Thread m_thread;

        public UpdateServer(string mainFolder, string resFolder, string recoveryFolder, bool isBrotli)
        {
            m_mainFolder = mainFolder;
            m_resFolder = resFolder;
            m_recoveryFolder = recoveryFolder;
            m_isBrotli = isBrotli;
        }

        public void Start()
        {
            // The first brotli compression takes seconds to warm up: done here, not while a client waits.
            Compress(new byte[0]);
            m_listener = new TcpListener(IPAddress.Loopback, UPDATE_PORT);
            m_listener.Start();
            m_thread = new Thread(Serve) { IsBackground = true };
            m_thread.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            m_thread.Join();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                try
                {
                    using (client)
                    {
                        ServeClient(client.GetStream());
                    }
                }
                catch (Exception e)
                {
                    // A client that closes early, such as a stopped download, ends only its connection.
                    Console.WriteLine("connection ended: " + e.Message);
                }
            }
        }

        private void ServeClient(NetworkStream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int downloadRequests = 0;
            byte[] first;
            while ((first = reader.ReadBytes(1)).Length == 1)
            {
                if (first[0] == COUNT_REQUEST)
                {
                    byte type = reader.ReadByte();
                    byte[] trailer = reader.ReadBytes(ToHost(reader.ReadBytes(2), 2));
                    int count = CountFiles(type, ToHost(trailer, 4), trailer);
                    Console.WriteLine("count request {0}: {1}", type, count);

                    MemoryStream reply = new MemoryStream();
                    reply.WriteByte(type);
                    Write(reply, ToNetwork(4));
                    Write(reply, ToNetwork(count));
                    Write(stream, reply.ToArray());
                }
                else
                {
                    byte[] request = new byte[4];
                    request[0] = first[0];
                    reader.ReadBytes(3).CopyTo(request, 1);
                    int timestamp = ToHost(request, 4);
                    // The first request of a connection with timestamp 0 is a recovery; else the
                    // first is for the main list and the second for the resource list.
                    string folder = downloadRequests == 0 ? (timestamp == 0 ? m_recoveryFolder : m_mainFolder) : m_resFolder;
                    ++downloadRequests;
                    SendFiles(stream, folder, timestamp);
                }
            }
        }

        private int CountFiles(byte type, int timestamp, byte[] trailer)
        {
            switch (type)
            {
                case 1:
                    return ListFiles(m_mainFolder, timestamp).Count;
                case 2:
                    return ListFiles(m_resFolder, timestamp).Count;
                case 3:
                    return ListFiles(m_recoveryFolder, timestamp).Count;
                case 4:
                case 5:
                    {
                        // After the timestamp: the name length, counting its 0 byte, and the name.
                        string packType = Encoding.UTF8.GetString(trailer, 6, ((trailer[4] << 8) | trailer[5]) - 1);
                        int count = 0;
                        foreach (ServedFile file in ListFiles(type == 4 ? m_mainFolder : m_resFolder, timestamp))
                        {
                            if (file.Name.StartsWith(packType + "\\"))
                            {
                                ++count;
                            }
                        }
                        return count;
                    }
            }
            return 0;
        }

        private void SendFiles(Stream stream, string folder, int timestamp)
        {
            List<ServedFile> files = ListFiles(folder, timestamp);
            Console.WriteLine("download from {0} after {1}: {2} files", folder, timestamp, files.Count);
            Write(stream, ToNetwork(files.Count));
            foreach (ServedFile file in files)
            {
                byte[] name = Encoding.UTF8.GetBytes(file.Name);
                byte[] data = Compress(File.ReadAllBytes(file.Path));

                MemoryStream record = new MemoryStream();
                record.WriteByte(m_isBrotli ? BROTLI : GZIP);
                record.WriteByte((byte)name.Length);
                Write(record, name);
                Write(record, ToNetwork(data.Length));
                Write(record, data);
                Write(record, ToNetwork(file.Timestamp));
                Write(stream, record.ToArray());
            }
        }

        /// <summary>
        /// The files of the folder newer than the timestamp, oldest first.
        /// </summary>
        private List<ServedFile> ListFiles(string folder, int timestamp)
        {
            List<ServedFile> files = new List<ServedFile>();
            if (Directory.Exists(folder))
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    DateTime written = File.GetLastWriteTimeUtc(path);
                    int fileTimestamp = (int)(written - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    if (fileTimestamp > timestamp)
                    {
                        string name = path.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '\\');
                        files.Add(new ServedFile { Name = name, Path = path, Timestamp = fileTimestamp });
                    }
                }
            }
            files.Sort((a, b) => a.Timestamp != b.Timestamp ? a.Timestamp.CompareTo(b.Timestamp) : string.CompareOrdinal(a.Name, b.Name));
            return files;
        }

        private byte[] Compress(byte[] data)
        {
            MemoryStream compressed = new MemoryStream();
            using (Stream compressor = m_isBrotli ? (Stream)new BrotliStream(compressed, CompressionMode.Compress, true) : new GZipStream(compressed, CompressionMode.Compress, true))
            {
                compressor.Write(data, 0, data.Length);
            }
            return compressed.ToArray();
        }

        private static byte[] ToNetwork(int value)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        }

        /// <summary>
        /// Reads a big-endian number of 2 or 4 bytes from the start of the buffer.
        /// </summary>
        private static int ToHost(byte[] buffer, int size)
        {
            if (buffer.Length < size)
            {
                throw new EndOfStreamException();
            }
            int value = 0;
            for (int i = 0; i < size; ++i)
            {
                value = (value << 8) | buffer[i];
            }
            return value;
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: UpdateServer.exe <main folder> <resource folder> <recovery folder> [brotli]");
                return 1;
            }

            UpdateServer server = new UpdateServer(args[0], args[1], args[2], args.Length > 3 && args[3] == "brotli");
            server.Start();
            Console.WriteLine("serving on 127.0.0.1:{0} ({1}); end it with Ctrl+C", UPDATE_PORT, server.m_isBrotli ? "brotli" : "gzip");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
