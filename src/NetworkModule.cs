/*
 * Talks to an update server over TCP. It picks a server address for the chosen server type,
 * connects, sends a four-byte timestamp, and feeds the replies to a DownloadProcessor. This
 * continues until the processor reaches CLOSE or HALT or the run is cancelled. DownloadFromUpdateD
 * runs a main pass and, after a clean CLOSE, a resource pass, recording each pass's timestamp
 * through LauncherFileController. RecoveryExecutableFiles runs a single recovery pass. A run that
 * gets past connecting reports DONE, HALT or CANCELED through the finish callback. Every public
 * method that opens a connection takes the same lock, so the shared socket serves one run at a
 * time. NetworkUtil turns big-endian wire fields into host integers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Totals returned by GetFileCount. PackFileCount is a sum over five pack-type replies.
    /// </summary>
    public class DownloadInfo
    {
        public int MainFileCount { get; set; }
        public int ResFileCount { get; set; }
        public int PackFileCount { get; set; }
    }

    public class NetworkModule
    {
        /// <summary>
        /// Numbering starts at 1, so the members run from 1 to 5 in order.
        /// </summary>
        public enum RequestType
        {
            MAIN_LIST_COUNT = 1,
            RES_LIST_COUNT,
            RECOVERY_LIST_COUNT,
            PACK_TARGET_FILE_LIST_COUNT,
            PACK_TARGET_RES_LIST_COUNT,
        }

        /// <summary>
        /// Parse states of the DownloadProcessor. CLOSE and HALT end the read loop in ReadSocket,
        /// and only CLOSE counts as a finished download in SendResult.
        /// </summary>
        public enum DownloadMode
        {
            COUNT_OF_FILES = 0,
            COMPRESSION_METHOD,
            NAME_LENGTH,
            NAME,
            FILE_SIZE,
            FILE,
            TIMESTAMP,
            MISC_INFO_SIZE,
            MISC_INFO,
            CLOSE,
            HALT,
        }

        private enum DownloadType
        {
            MAIN = 0,
            RESOURCE,
            RECOVERY,
        }

        private const int UPDATE_PORT = 2003;
        public const int SOCKET_ERROR = -1;
        /// <summary>
        /// Marks m_recoveryCount as not fetched yet.
        /// </summary>
        private const int INVALID_COUNT = -1;
        /// <summary>
        /// Three seconds, set for both send and receive on every new socket. A receive that times
        /// out throws a SocketException, which Recieve logs and rethrows.
        /// </summary>
        private const int TIME_OUT_MILLISECOND = 1000 * 3;

        /// <summary>
        /// Polled through IsEndDownload. It is cleared at the start of a run and set only after the
        /// result is reported, so it stays false when a run throws.
        /// </summary>
        private bool m_isDownloadDone = false;
        /// <summary>
        /// Set by StopDownload. ReadSocket checks it only between fields, so a cancel takes effect
        /// after the current receive returns.
        /// </summary>
        private bool m_isCanceled = false;

        /// <summary>
        /// ConnectToUpdateD resolves the first host first and uses the second only as a fallback.
        /// </summary>
        private string m_updateHost1;
        private string m_updateHost2;

        private LauncherFileController m_launcherFiles = null;
        private L1UpdateProvider m_updater;
        private L1UpdateProvider.FinishInfoCallback m_finishInfoCallback = null;

        private Socket m_sock;
        private DownloadProcessor m_downloadProcessor = null;
        private ReadSocketPolicy m_readPolicy = null;

        private object lockObject = new object();

        private DownloadInfo m_fileCountInfo = new DownloadInfo();
        /// <summary>
        /// Once this holds a real count, GetRecoveryFileCount stops contacting the server.
        /// </summary>
        private int m_recoveryCount = INVALID_COUNT;

        private ServerType m_serverType = ServerType.LIVE_KOREA;

        public NetworkModule(L1UpdateProvider updater)
        {
            m_updater = updater;
            m_launcherFiles = new LauncherFileController(this);
            m_downloadProcessor = new DownloadProcessor(this);
            m_readPolicy = new ReadSocketPolicy();
            // Gives the module a working host pair before any caller picks a server type.
            SetServerType(ServerType.LIVE_KOREA);
        }

        public int GetServerId()
        {
            return m_launcherFiles.GetServerId();
        }

        public void SetServerId(int id)
        {
            m_launcherFiles.SetServerId(id);
        }

        public int GetTimestamp(LauncherFileController.TimestampType type)
        {
            return m_launcherFiles.GetTimestamp(type);
        }

        public void SetDownloadProgress(L1UpdateProvider.StatusProgress progress)
        {
            m_downloadProcessor.SetDownloadProgress(progress);
        }

        public void SetFinishInfoCallback(L1UpdateProvider.FinishInfoCallback callback)
        {
            m_finishInfoCallback = callback;
        }

        public void SetUpdateHost(string hostName)
        {
            // An empty second host leaves ConnectToUpdateD with no fallback.
            SetUpdateHost(hostName, "");
        }

        public void SetServerType(ServerType serverType)
        {
            string[] japanServer = new string[]
            {
                "203.0.113.1",
                "203.0.113.2",
                "203.0.113.3",
                "203.0.113.4"
            };

            string[] testServer = new string[]
            {
                "203.0.113.5",
                "203.0.113.6"
            };

            string[] realServer = new string[]
            {
                "203.0.113.7",
                "203.0.113.8",
                "203.0.113.9",
                "203.0.113.10"
            };

            // Types with an address list get one address picked at random as the fallback, which
            // spreads clients over the list. Any type not listed gets the default live hosts.
            switch (serverType)
            {
                case ServerType.LIVE_JAPAN:
                    SetUpdateHost("update-jp.example", japanServer);
                    break;
                case ServerType.LIVE_TAIWAN:
                    SetUpdateHost("update-tw.example", "203.0.113.11");
                    break;
                case ServerType.TEST:
                    SetUpdateHost("patch-test.example", testServer);
                    break;
                case ServerType.CLONE:
                    SetUpdateHost("203.0.113.12", "203.0.113.12");
                    break;
                case ServerType.RC:
                    SetUpdateHost("203.0.113.13", "203.0.113.13");
                    break;
                    
                case ServerType.RC_TEST:
                    SetUpdateHost("203.0.113.14", "203.0.113.14");
                    break;

                case ServerType.DEV_ALPHA:
                    SetUpdateHost("dev-alpha.example", "172.18.0.110");
                    break;

                case ServerType.DEV_BETA:
                    SetUpdateHost("dev-beta.example", "172.18.1.32");
                    break;

                case ServerType.SANDBOX_BETA:
                    SetUpdateHost("172.18.16.159", "172.18.16.159");
                    break;

                default:
                    SetUpdateHost("patch.example", realServer);
                    break;
            }

            // Stored after the hosts change, so GetServerType reports the type whose hosts are in
            // use.
            m_serverType = serverType;
        }

        public ServerType GetServerType()
        {
            return m_serverType;
        }

        private void SetUpdateHost(string dns, string host)
        {
            m_updateHost1 = dns;
            m_updateHost2 = host;
        }

        private void SetUpdateHost(string dns, string[] hosts)
        {
            System.Random rand = new System.Random();

            // Next() is never negative, so the modulo always yields a valid index. With four
            // hosts, Next() = 10 gives 10 % 4 = 2, the third entry.
            SetUpdateHost(dns, hosts[rand.Next() % hosts.Length]);
        }

        public void DownloadFromUpdateD()
        {
            lock (lockObject)
            {
                // Without a loaded file list the method returns before connecting. No finish
                // callback is raised and m_isDownloadDone keeps its old value.
                if (m_launcherFiles.Load() == false)
                {
                    return;
                }

                m_isDownloadDone = false;
                m_isCanceled = false;
                // ConnectToUpdateD either returns true or throws. A failed connect therefore
                // leaves through the exception and skips SendResult.
                if (ConnectToUpdateD())
                {
                    try
                    {
                        ReceiveData(DownloadType.MAIN);

                        // The main list is written with whatever timestamp the processor holds,
                        // even after a halted or cancelled pass.
                        m_launcherFiles.WriteFileList(m_downloadProcessor.GetCurrentTimestamp());

                        // Resources are asked only after a main pass that ended in CLOSE, so the
                        // state that a halt or a dropped connection left is what SendResult reads.
                        if (m_downloadProcessor.GetState() == NetworkModule.DownloadMode.CLOSE)
                        {
                            ReceiveData(DownloadType.RESOURCE);

                            m_launcherFiles.WriteResList(m_downloadProcessor.GetCurrentTimestamp());
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        // Closes the socket whether the passes finish or throw. An exception then
                        // propagates past SendResult and past setting m_isDownloadDone.
                        DisconnectSocket();
                    }
                }
                SendResult();

                m_isDownloadDone = true;
            }
        }

        public void RecoveryExecutableFiles()
        {
            lock (lockObject)
            {
                m_isDownloadDone = false;
                m_isCanceled = false;
                if (ConnectToUpdateD())
                {
                    try
                    {
                        // Recovery sends a zero timestamp, and nothing is written back to the
                        // launcher files afterwards.
                        ReceiveData(DownloadType.RECOVERY);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        DisconnectSocket();
                    }
                }
                SendResult();

                m_isDownloadDone = true;
            }
        }

        public bool IsEndDownload()
        {
            return m_isDownloadDone;
        }

        public void StopDownload()
        {
            m_isCanceled = true;
        }

        public void AddException(ExceptionCode code, string message)
        {
            m_updater.AddExceptionalStatus(code, message);
        }

        private bool ConnectToUpdateD()
        {
            try
            {
                // Every connection gets a new socket. DisconnectSocket closed the previous one.
                m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_sock.ReceiveTimeout = TIME_OUT_MILLISECOND;
                m_sock.SendTimeout = TIME_OUT_MILLISECOND;
                IPEndPoint addrDNS = null;
                try
                {
                    addrDNS = GetIpEndPoint(m_updateHost1);
                }
                catch (SocketException) when (string.IsNullOrEmpty(m_updateHost2) == false)
                {
                    // Left to the fallback host below.
                }
                // The fallback host is tried only when the first name is empty, can't be resolved
                // or resolves to no address, not when the connect fails.
                if (addrDNS == null)
                {
                    // If the second host is also empty or unresolvable, Connect gets null or the
                    // lookup throws. The catch below reports either case as a connection failure.
                    addrDNS = GetIpEndPoint(m_updateHost2);
                }
                m_sock.Connect(addrDNS);
            }
            catch(Exception ex)
            {
                // The failure is recorded and rethrown, so this method never returns false.
                AddException(ExceptionCode.CONNECTION_FAILURE_TO_SERVER, ex.Message);
                DisconnectSocket();
                throw ex;
            }

            return true;
        }

        private void DisconnectSocket()
        {
            if (m_sock != null) m_sock.Close();
        }

        private IPEndPoint GetIpEndPoint(string updateHost)
        {
            // An empty or null host yields null, which ConnectToUpdateD treats as "try the
            // fallback".
            if (updateHost == null || updateHost == "")
            {
                return null;
            }
            else
            {
                // For DotNet Version Issues(MS Bug), This code is change.
                if (updateHost[0] >= '0' && updateHost[0] <= '9')
                {
                    // A leading digit means the string is parsed directly as an IP address, with
                    // no DNS lookup.
                    return new IPEndPoint(IPAddress.Parse(updateHost), UPDATE_PORT);
                }
                else
                {
                    IPHostEntry addrDNS = Dns.GetHostEntry(updateHost);

                    int length = addrDNS.AddressList.Length;
                    if (length > 0)
                    {
                        System.Random rand = new System.Random();
                        // A name that resolves to several addresses gets one at random. An empty
                        // address list falls through to the null return below.
                        return new IPEndPoint(addrDNS.AddressList[rand.Next() % length], UPDATE_PORT);
                    }
                }
            }
            return null;
        }

        private void Initailize()
        {
            m_downloadProcessor.Initialize();
        }

        // +-------------+------------+
        // | Request (4) | Reply (8)  |
        // +-------------+------------+
        // |  TimeStamp  |   Result   |
        // +-------------+------------+
        private bool ReceiveData(DownloadType downloadType)
        {
            Initailize();

            int netTimeStamp;

            switch (downloadType)
            {
                case DownloadType.MAIN:
                    netTimeStamp = GetTimestamp(LauncherFileController.TimestampType.MAIN);
                    // The processor keeps the host-order value, and only the copy sent on the wire
                    // is swapped to big-endian. On a little-endian machine a stamp of 1 goes out
                    // as bytes 00 00 00 01.
                    m_downloadProcessor.SetCurrentTimestamp(netTimeStamp);
                    netTimeStamp = IPAddress.HostToNetworkOrder(netTimeStamp);
                    break;
                case DownloadType.RESOURCE:
                    netTimeStamp = GetTimestamp(LauncherFileController.TimestampType.RESOURCE);
                    m_downloadProcessor.SetCurrentTimestamp(netTimeStamp);
                    netTimeStamp = IPAddress.HostToNetworkOrder(netTimeStamp);
                    break;
                case DownloadType.RECOVERY:
                    // Zero is the same in either byte order, so no swap is needed.
                    netTimeStamp = 0;
                    break;
                default:
                    return false;
            }

            // The request is just the four-byte timestamp. If Send returns false, no reply is
            // read.
            if (Send(BitConverter.GetBytes(netTimeStamp), 4))
            {
                ReadSocket(downloadType);
                return true;
            }
            return false;
        }

        public bool Send(byte[] item, int length)
        {
            // The offset steps in 2048-byte strides. For the four-byte request from ReceiveData,
            // the loop runs once with i = 0.
            for (int i = 0; i < length; i += 2048)
            {
                try
                {
                    int sendByte = m_sock.Send(item, i, length, SocketFlags.None);
                    // A send that moves zero bytes counts as failure without raising an exception.
                    if (sendByte == 0)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Send failures are recorded under the receive-failure code and rethrown.
                    AddException(ExceptionCode.FAIL_TO_RECEIVE_DATA_FROM_SERVER, ex.Message);
                    throw ex;
                }
            }

            return true;
        }

        /// <summary>
        /// Allocates the buffer when it is null. Returns how many bytes arrived, which is fewer
        /// than asked only when the connection closed first.
        /// </summary>
        public int Recieve(ref byte[] buffer, int length)
        {
            if (buffer == null)
            {
                // A caller-supplied buffer must hold at least length bytes. A null buffer is
                // replaced with one of exactly that size.
                buffer = new byte[length];
            }

            int recvByte = 0;
            try
            {
                recvByte = m_sock.Receive(buffer, length, SocketFlags.None);
                // A field can arrive in pieces, so the rest is received until the length asked has
                // arrived or the connection has closed.
                int pieceByte = recvByte;
                while (pieceByte > 0 && recvByte < length)
                {
                    pieceByte = m_sock.Receive(buffer, recvByte, length - recvByte, SocketFlags.None);
                    recvByte += pieceByte;
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                AddException(ExceptionCode.FAIL_TO_RECEIVE_DATA_FROM_SERVER, ex.ErrorCode + " : " + ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                AddException(ExceptionCode.FAIL_TO_RECEIVE_DATA_FROM_SERVER, ex.Message);
                throw ex;
            }

            // Returns the total received. 0 means the connection closed before any byte arrived.
            return recvByte;
        }

        private void ReadSocket(DownloadType type)
        {
            while (m_downloadProcessor.GetState() != NetworkModule.DownloadMode.CLOSE &&
                   m_downloadProcessor.GetState() != NetworkModule.DownloadMode.HALT &&
                   !m_isCanceled)
            {
                // The processor reports how many bytes its current field needs, so each iteration
                // asks for the field it expects next.
                int length = m_downloadProcessor.CalculateLengthToLoad();

                // A fresh buffer each time, which Recieve sizes to the field length.
                byte[] NetworkBuffer = null;
                int readbyte = Recieve(ref NetworkBuffer, length);

                if (readbyte == NetworkModule.SOCKET_ERROR)
                {
                    break;
                }
                else if (readbyte == 0)
                {
                    // A zero-byte read means the peer closed. ReadSocketPolicy records the failure
                    // and, from the current state, decides whether to keep looping.
                    m_readPolicy.Fail();
                    if (m_readPolicy.IsWaiting(m_downloadProcessor.GetState()) == false)
                    {
                        break;
                    }
                }
                else
                {
                    // Only the bytes actually received are handed on. A read cut short by a closed
                    // connection passes a partial field.
                    m_downloadProcessor.Process(NetworkBuffer, readbyte);
                }
            }
        }

        private void SendResult()
        {
            // Cancel takes priority over halt. Only a stream that ended in CLOSE is reported as
            // done; a halt or a loop that stopped early is a halt.
            if (m_isCanceled)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.CANCELED));
            }
            else if (m_downloadProcessor.GetState() != NetworkModule.DownloadMode.CLOSE)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.HALT));
            }
            else
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.DONE));
            }
        }

        // exception이 발생할 경우 complete 핸들러의 null을 호출하지 않기위함.
        public void SendException()
        {
            m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.HALT));
        }

        public DownloadInfo GetFileCount()
        {
            lock (lockObject)
            {
                // Counts are fetched only when the launcher files need loading and the load
                // succeeds. Otherwise the cached DownloadInfo is returned, which starts out all
                // zeros.
                if (m_launcherFiles.NeedToLoad() && m_launcherFiles.Load())
                {
                    m_fileCountInfo = GetFileCountFromUpdateD();
                    m_launcherFiles.FinishLoad();
                }
            }

            return m_fileCountInfo;
        }

        /// <summary>
        /// 
        /// | Protocol ID(4) | Request Value(4) | Data ... ~ |
        /// 
        /// | Return value(4) | Data ... ~ |
        /// </summary>
        private DownloadInfo GetFileCountFromUpdateD()
        {
            DownloadInfo downloadInfo = new DownloadInfo();

            if (ConnectToUpdateD())
            {
                try
                {
                    DownloadInfoRequester infoRequester = new DownloadInfoRequester(this);
                    infoRequester.SendDownloadInfo();

                    // Replies are read in the server's order: main, then resource, then one per
                    // pack type.
                    downloadInfo.MainFileCount = infoRequester.ReceiveFileCountResponse();
                    downloadInfo.ResFileCount = infoRequester.ReceiveFileCountResponse();

                    // The strings only set the number of replies; each reply is added to
                    // PackFileCount regardless of its name. Replies 3, 0, 2, 0, 1 give 6.
                    foreach (string packType in new string[] { "data", "tile", "image", "ui", "sprite" })
                    {
                        downloadInfo.PackFileCount += infoRequester.ReceiveFileCountResponse();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    DisconnectSocket();

                    // Runs in the finally, so a failed reply still logs whatever counts arrived
                    // before it.
                    PrintLog(string.Format("Download File Count : {0}, Packing File Count : {1}", (downloadInfo.MainFileCount + downloadInfo.ResFileCount), downloadInfo.PackFileCount));
                }
            }

            return downloadInfo;
        }

        public int GetRecoveryFileCount()
        {
            lock (lockObject)
            {
                if (m_recoveryCount == INVALID_COUNT)
                {
                    if (ConnectToUpdateD())
                    {
                        try
                        {
                            DownloadInfoRequester infoRequester = new DownloadInfoRequester(this);
                            infoRequester.SendRequest(RequestType.RECOVERY_LIST_COUNT);
                            // If the reply throws, m_recoveryCount stays INVALID_COUNT, so the
                            // next call asks the server again.
                            m_recoveryCount = infoRequester.ReceiveFileCountResponse();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            DisconnectSocket();
                        }
                    }
                }
            }

            return m_recoveryCount;
        }

        public void PrintLog(string text)
        {
            m_updater.PrintLog(text);
        }

        public void PrintDevLog(string text)
        {
            // Dev messages go to the same log as PrintLog, but only when the updater reports a dev
            // server.
            if (m_updater.IsDevServer())
            {
                PrintLog(text);
            }
        }

        public string GetWorkingPath()
        {
            return m_updater.GetWorkingPath();
        }
    }

    class NetworkUtil
    {
        /// <summary>
        /// Wire integers are big-endian. Bytes 00 00 01 00 give 256.
        /// </summary>
        public static int ToInteger(byte[] buffer, int index = 0)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, index));
        }

        public static short ToShort(byte[] buffer, int index = 0)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, index));
        }

        /// <summary>
        /// A single byte needs no swap, and only index 0 is read.
        /// </summary>
        public static byte ToByte(byte[] buffer)
        {
            return buffer[0];
        }
    }
}
