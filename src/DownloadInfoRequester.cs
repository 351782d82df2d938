/*
 * Builds the binary request messages that ask the update server how many files are pending, and
 * reads the count reply through the shared NetworkModule. Every request starts with a 4-byte
 * header from MakeHeader (0xFF, the request type, then the trailer length in big-endian order),
 * followed by a network-order timestamp for the main or resource list. Pack-target requests add a
 * name length and a null-terminated pack name. SendDownloadInfo joins two list-count requests and
 * five pack-target requests into one send. SendRequest and SendPackTargetCountRequest each send a
 * single message, and ReceiveFileCountResponse reads a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;

namespace PRIRAVIO.Lineage1
{
    class DownloadInfoRequester
    {
        private NetworkModule m_network;
        /// <summary>
        /// Size of the fixed header in bytes. RequestFileCount also passes it as the trailer
        /// length, which matches its 4-byte timestamp.
        /// </summary>
        private const int HEADER_SIZE = 4;

        public DownloadInfoRequester(NetworkModule network)
        {
            m_network = network;
        }

        /// <summary>
        /// All seven messages go out in one Send, so the server sees them in this order: main
        /// count, resource count, then data, tile, image, ui and sprite. Their sizes are 8 + 8 + 15
        /// + 15 + 16 + 13 + 17 = 92 bytes.
        /// </summary>
        public void SendDownloadInfo()
        {
            byte[] mainCount = RequestFileCount(NetworkModule.RequestType.MAIN_LIST_COUNT);
            byte[] resCount = RequestFileCount(NetworkModule.RequestType.RES_LIST_COUNT);

            List<byte> requestBytes = new List<byte>();
            requestBytes.AddRange(mainCount);
            requestBytes.AddRange(resCount);

            string[] packTypes = { "data", "tile", "image", "ui", "sprite" };
            foreach (string packType in packTypes)
            {
                NetworkModule.RequestType infoType = NetworkModule.RequestType.PACK_TARGET_FILE_LIST_COUNT;
                // Only "sprite" uses the resource-list request type and timestamp; every other
                // pack type uses the file-list type and the main timestamp.
                if (packType == "sprite")
                {
                    infoType = NetworkModule.RequestType.PACK_TARGET_RES_LIST_COUNT;
                }
                byte[] targetCount = RequestPackTargetCount(infoType, packType);
                requestBytes.AddRange(targetCount);
            }
            m_network.Send(requestBytes.ToArray(), requestBytes.Count);
        }


        // FileCount 요청 메세지를 보냅니다.
        // message : Header(File Count) + timestamp
        // Header size : 4 byte
        //       1 byte : 255(fixed)
        //       1 byte : request type (NetworkModule.RequestType.FILE_COUNT)
        //       2 byte : trailer size : 4(timestamp)
        // timestamp size : 4 byte
        public void SendRequest(NetworkModule.RequestType type)
        {
            // Any other request type is ignored and nothing is sent.
            if (type == NetworkModule.RequestType.MAIN_LIST_COUNT ||
                type == NetworkModule.RequestType.RES_LIST_COUNT ||
                type == NetworkModule.RequestType.RECOVERY_LIST_COUNT)
            {
                byte[] request = RequestFileCount(type);
                m_network.Send(request, request.Length);
            }
        }

        // PackTargetCount 요청 메세지를 보냅니다.
        // message : Header(Pack Target Count) + timestamp + name length
        // Header size : 4 byte
        //       1 byte : 255(fixed)
        //       1 byte : request type (NetworkModule.RequestType.PACK_TARGET_FILE_LIST_COUNT or PACK_TARGET_RES_LIST_COUNT)
        //       2 byte : trailer size : 4(timestamp) + 2(name length) + length(pack type) + 1(null character)
        // timestamp size : 4 byte
        // name length : 2 byte
        // pack type : packType.Length
        public void SendPackTargetCountRequest(string packType)
        {
            NetworkModule.RequestType infoType = NetworkModule.RequestType.PACK_TARGET_FILE_LIST_COUNT;
            if (packType == "sprite")
            {
                infoType = NetworkModule.RequestType.PACK_TARGET_RES_LIST_COUNT;
            }
            byte[] targetCount = RequestPackTargetCount(infoType, packType);
            m_network.Send(targetCount, targetCount.Length);
        }

        // 서버에 파일 개수 요청 후 결과를 반환
        // 0 : 파일 개수
        // -1 : 요청에 실패
        public int ReceiveFileCountResponse()
        {
            // header : payload type(1byte) + size(4byte)
            byte[] header = null;
            if (m_network.Recieve(ref header, 1 + 4) != NetworkModule.SOCKET_ERROR)
            {
                // Offset 1 skips the payload-type byte, which is never checked.
                int bodySize = NetworkUtil.ToInteger(header, 1);

                // body : file count(4byte)
                byte[] body = null;
                // A socket error on either read, or an empty body, gives -1.
                if(m_network.Recieve(ref body, bodySize) != NetworkModule.SOCKET_ERROR && body.Length != 0)
                {
                    return NetworkUtil.ToInteger(body, 0);
                }
            }
            return -1;
        }

        /// <summary>
        /// Produces 8 bytes: the header with trailer length 4, then the timestamp for the given
        /// type, which is 0 for RECOVERY_LIST_COUNT.
        /// </summary>
        private byte[] RequestFileCount(NetworkModule.RequestType type)
        {
            // 저장할 배열 할당
            const int MESSAGE_SIZE =
                HEADER_SIZE +   // Header size
                4;

            byte[] request = new byte[MESSAGE_SIZE];

            // The writer fills the preallocated array directly, so the returned array already
            // holds the whole message.
            BinaryWriter writer = new BinaryWriter(new MemoryStream(request));
            writer.Write(MakeHeader(type, HEADER_SIZE));
            writer.Write(GetTimestamp(type));

            return request;
        }

        private byte[] RequestPackTargetCount(NetworkModule.RequestType type, string packType)
        {
            // 저장할 배열 할당
            const int trailerSize =
                4 +                     // target timestamp
                2 +                     // name length
                1;                      // null character
            // For "data" this is 4 + 7 + 4 = 15 bytes, and the header carries a trailer length of
            // 11.
            int messageSize =
                HEADER_SIZE +           // Header size

                trailerSize +           // body size
                packType.Length;

            byte[] request = new byte[messageSize];

            BinaryWriter writer = new BinaryWriter(new MemoryStream(request));
            writer.Write(MakeHeader(type, (short)(trailerSize + packType.Length)));
            // The pack request reuses a list timestamp: the resource one for
            // PACK_TARGET_RES_LIST_COUNT and the main one otherwise.
            writer.Write(GetTimestamp(type == NetworkModule.RequestType.PACK_TARGET_RES_LIST_COUNT ?
                NetworkModule.RequestType.RES_LIST_COUNT : NetworkModule.RequestType.MAIN_LIST_COUNT));
            // The length counts the terminating null, so "data" sends 5, in big-endian order.
            short nameLenght = IPAddress.HostToNetworkOrder((short)(packType.Length + 1));
            writer.Write(nameLenght);
            WriteString(ref writer, packType);

            return request;
        }

        /// <summary>
        /// Converts timestamps to network byte order here, so callers write the returned int as is.
        /// Any type other than the main and resource lists gives 0.
        /// </summary>
        private int GetTimestamp(NetworkModule.RequestType type)
        {
            int timestamp = 0;
            switch (type)
            {
                case NetworkModule.RequestType.MAIN_LIST_COUNT:
                    timestamp = m_network.GetTimestamp(LauncherFileController.TimestampType.MAIN);
                    break;
                case NetworkModule.RequestType.RES_LIST_COUNT:
                    timestamp = m_network.GetTimestamp(LauncherFileController.TimestampType.RESOURCE);
                    break;
                case NetworkModule.RequestType.RECOVERY_LIST_COUNT:
                    timestamp = 0;
                    break;
            }
            timestamp = IPAddress.HostToNetworkOrder(timestamp);

            return timestamp;
        }

        /// <summary>
        /// BinaryWriter's default UTF-8 encoding writes each ASCII char as one byte, which is what
        /// the computed message size counts.
        /// </summary>
        private void WriteString(ref BinaryWriter writer, string str)
        {
            for (int i = 0; i < str.Length; ++i)
            {
                char ch = str[i];
                writer.Write(ch);
            }
            writer.Write('\0'); // null character
        }

        // byte 오더 변경
        private int MakeHeader(NetworkModule.RequestType type, short trailerSize)
        {
            // For a trailer of 11, the bytes are FF, type, 00, 0B. On little-endian hosts,
            // converting to an int with BitConverter and writing it back with BinaryWriter keeps
            // this byte order, because both use little-endian there.
            byte[] header = new byte[4] { 0xFF, (byte)type, 0x00, 0x00 };
            trailerSize = IPAddress.HostToNetworkOrder(trailerSize);
            byte[] size = BitConverter.GetBytes(trailerSize); // 호스트 바이트를 네트워크 바이트로 변경
            header[2] = size[0];
            header[3] = size[1];
            return BitConverter.ToInt32(header, 0);
        }
    }
}
