/*
 * Parses the update server's download stream as a state machine. The caller asks
 * CalculateLengthToLoad how many bytes the current state needs, reads that many, and passes them
 * to Process, which dispatches on the state and advances it. The stream holds a 4-byte file count,
 * then for each file a compression byte, a name length, the name, a 4-byte size, data chunks of at
 * most 32768 bytes, and a 4-byte timestamp. Errors go to NetworkModule.AddException and end in
 * HALT or CLOSE. Initialize must run before Process, because it creates the CurrentDownloadFile.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace PRIRAVIO.Lineage1
{
    class DownloadProcessor
    {
        /// <summary>
        /// Current stage of parsing; Initialize sets it to COUNT_OF_FILES.
        /// </summary>
        private NetworkModule.DownloadMode m_state;
        // 전체 파일 개수 0이면 items.dat이 변경된 것이 없다는 뜻.
        // 최초 -1로 초기화하여 Control과 Update를 1회 필수 실행
        private int m_totalFileCount = -1;
        // 현재까지 풀린 파일 개수
        private int m_currentFileCount;
        private NetworkModule m_network;
        // 현제 미해제 된 파일
        private CurrentDownloadFile m_currentFile;
        // 진행 상황 알림 인터페이스
        private L1UpdateProvider.StatusProgress m_downloadPrgress;

        // 진행 상황 알림 인터페이스 설정
        public void SetDownloadProgress(L1UpdateProvider.StatusProgress progress)
        {
            m_downloadPrgress = progress;
        }

        public DownloadProcessor(NetworkModule network)
        {
            m_network = network;
        }

        /// <summary>
        /// Resets the counters and creates a fresh CurrentDownloadFile with the module's working
        /// path. The current-file accessors below need this to have run first.
        /// </summary>
        public void Initialize()
        {
            m_state = NetworkModule.DownloadMode.COUNT_OF_FILES;
            m_currentFileCount = 0;
            m_totalFileCount = 0;
            m_currentFile = new CurrentDownloadFile(m_network.GetWorkingPath());
        }

        public NetworkModule.DownloadMode GetState()
        {
            return m_state;
        }

        public int GetCurrentFileCount()
        {
            return m_currentFileCount;
        }

        public int GetTotalFileCount()
        {
            return m_totalFileCount;
        }

        public int GetCurrentTimestamp()
        {
            return m_currentFile.GetTimestamp();
        }

        public void SetCurrentTimestamp(int timestamp)
        {
            m_currentFile.SetTimestamp(timestamp);
        }

        public string GetCurrentFileName()
        {
            return m_currentFile.GetFileName();
        }

        // 다운로드 상태에 따라 데이터를 분석한다.
        // buffer 분석할 데이터
        // size : 데이터 사이즈 receive할 때 버퍼 사이즈가 지정되므로 그 사이즈를 아는게 중요하다.
        public void Process(byte[] buffer, int receivedDataSize)
        {
            // The buffer holds exactly the bytes CalculateLengthToLoad asked for, and only the
            // FILE stage uses receivedDataSize. States not listed here, such as CLOSE and HALT,
            // leave the buffer unused.
            switch (m_state)
            {
                case NetworkModule.DownloadMode.COUNT_OF_FILES:
                    ProcessCountOfFiles(buffer);
                    break;
                case NetworkModule.DownloadMode.COMPRESSION_METHOD:
                    ProcessCompressMethod(buffer);
                    break;
                case NetworkModule.DownloadMode.NAME_LENGTH:
                    ProcessNameLength(buffer);
                    break;
                case NetworkModule.DownloadMode.NAME:
                    ProcessName(buffer);
                    break;
                case NetworkModule.DownloadMode.FILE_SIZE:
                    ProcessFileSize(buffer);
                    break;
                case NetworkModule.DownloadMode.FILE:
                    ProcessFile(buffer, receivedDataSize);
                    break;
                case NetworkModule.DownloadMode.TIMESTAMP:
                    ProcessTimestamp(buffer);
                    break;
            }
        }

        private void ProcessCountOfFiles(byte[] buffer)
        {
            // A positive count starts per-file parsing, zero ends at once with CLOSE, and a
            // negative value carries protocol mismatch data.
            m_totalFileCount = NetworkUtil.ToInteger(buffer, 0);
            // m_totalFileCount > 0  정상
            // m_totalFileCount == 0 파일이 없음
            // m_totalFileCount < 0  버전이 안맞음
            if (m_totalFileCount > 0)
            {
                m_network.PrintLog(String.Format("[Download start] count : {0}", m_totalFileCount));
                m_state = NetworkModule.DownloadMode.COMPRESSION_METHOD;
                return;
            }
            else if (m_totalFileCount == 0)
            {
                m_state = NetworkModule.DownloadMode.CLOSE;
                return;
            }

            // 버전이 안맞음
            int tmp = -m_totalFileCount;
            // After negation the value packs two fields. A count of -0x00030002 gives tmp
            // 0x00030002, protocol version 2 and server id 3, which halts with MISMATCH_PROTOCOL.
            int protocolVersion = tmp & 0xFFFF; // low-word
            int serverId = tmp >> 16; // high-word
            m_network.SetServerId(serverId);
            if (protocolVersion >= 2 && m_network.GetServerId() != 0)
            {
                string msg =
                    "Protocol Version : " + protocolVersion + "\n" +
                    "Server Id : " + m_network.GetServerId() + "\n" +
                    "It can't support this protocol version.";
                // The server id is cleared after the message is built, so it is not kept after the
                // halt.
                m_network.SetServerId( 0 );
                m_state = NetworkModule.DownloadMode.HALT;
                m_network.AddException(ExceptionCode.MISMATCH_PROTOCOL, msg);
            }
            else
            {
                // A version below 2 or a server id of 0 keeps this state, so the next 4 bytes are
                // read as a file count again.
                m_state = NetworkModule.DownloadMode.COUNT_OF_FILES;
            }
        }

        private void ProcessCompressMethod(byte[] buffer)
        {
            // Only the bytes 0 and 1 are accepted: 0 selects BROTLI and 1 selects GZIP. Anything
            // greater halts.
            int compressMethod = NetworkUtil.ToByte(buffer);
            if (compressMethod > 1)
            {
                string msg =
                    "Compress Type : " + compressMethod + "\n" +
                    "It can't support this Compress Type.";
                m_network.AddException(ExceptionCode.MISMATCH_PROTOCOL, msg);
                m_state = NetworkModule.DownloadMode.HALT;
                return;
            }
            m_currentFile.SetCompressMethod(compressMethod == 0 ? CurrentDownloadFile.CompressMethod.BROTLI : CurrentDownloadFile.CompressMethod.GZIP);
            m_state = NetworkModule.DownloadMode.NAME_LENGTH;
            m_network.PrintDevLog(String.Format("compress method : {0}", m_currentFile.GetCompressMethod()));
        }

        // 파일 이름 길이
        private void ProcessNameLength(byte[] buffer)
        {
            // The length is one byte, so names are at most 255 bytes long.
            byte nameLength = NetworkUtil.ToByte(buffer);

            m_currentFile.SetNameLength(nameLength);
            m_state = NetworkModule.DownloadMode.NAME;
            m_network.PrintDevLog(String.Format("Name length : {0}",m_currentFile.GetNameLength()));
        }

        // 파일 이름
        private void ProcessName(byte[] buffer)
        {
            // 바이트 배열을 UTF-8 스트링으로 변환 (\0 은 붙어있지 않음)
            string name = Encoding.UTF8.GetString(buffer);

            // 현재 파일에 파일 이름 저장
            m_currentFile.SetFileName(name);

            // The name is checked before anything touches the disk. If it resolves outside the
            // working path, or its folders cannot be created, the helper has already set CLOSE and
            // the state does not advance to FILE_SIZE.
            if (IsInsideWorkingPath(m_network.GetWorkingPath() + name) &&
                CreateDirectoriesFromFilePath(m_network.GetWorkingPath() + name))
            {
                // ProcessFile appends chunks, so a compressed file left over from an earlier
                // attempt is removed first to keep old bytes from preceding the new data.
                DeleteFileIfExist(m_network.GetWorkingPath() + m_currentFile.GetCompressedFileName());

                m_state = NetworkModule.DownloadMode.FILE_SIZE;
                m_network.PrintLog(String.Format("Name : {0}", name));
            }
        }

        // 파일 크기
        private void ProcessFileSize(byte[] buffer)
        {
            // SetFileSize also resets the received count for the new file.
            int fileSize = NetworkUtil.ToInteger(buffer, 0);

            // 파일 크기 저장
            m_currentFile.SetFileSize(fileSize);
            m_state = NetworkModule.DownloadMode.FILE;

            m_network.PrintDevLog(String.Format("fileSize : {0}",m_currentFile.GetFileSize()));
        }

        // 파일 데이터
        private void ProcessFile(byte[] buffer, int receivedDataSize)
        {
            // 현재 파일에 파일 이름 가져옴
            string fileName = m_network.GetWorkingPath() + m_currentFile.GetCompressedFileName();
            // If the folders cannot be created here, the chunk is not written and the state is
            // CLOSE.
            if (CreateDirectoriesFromFilePath(fileName))
            {
                // 파일 오픈
                FileInfo file = new FileInfo(fileName);
                // Append mode lets the successive chunks of one file accumulate in order.
                using (FileStream writer = file.Open(FileMode.Append, FileAccess.Write))
                {
                    // 파일에 원시 데이터를 기록
                    writer.Write(buffer, 0, receivedDataSize);
                    writer.Close();
                }

                // IsFinishedDownload adds the chunk size before decompressing. If decompression
                // throws, the error is recorded as FAIL_TO_DECOMPRESS_FILE and the state stays
                // FILE.
                try
                {
                    // 파일을 다 가져왔으면 상태 변경
                    if (m_currentFile.IsFinishedDownload(receivedDataSize))
                    {
                        m_state = NetworkModule.DownloadMode.TIMESTAMP;
                        m_currentFileCount += 1;
                    }
                }
                catch (Exception e)
                {
                    m_network.AddException(ExceptionCode.FAIL_TO_DECOMPRESS_FILE, e.Message);
                }
                finally
                {
                    int fileSize = m_currentFile.GetFileSize();
                    // File size minus remaining bytes equals the bytes received so far; a negative
                    // value halts with INVALID_FILE_SIZE.
                    if (fileSize - m_currentFile.GetRemainFileSize() < 0)
                    {
                        string errorMessage =
                            string.Format("error {0} : remained{1}, total{2}, current file num{3}",
                                fileName, m_currentFile.GetRemainFileSize(), fileSize, m_currentFileCount);
                        m_network.AddException(ExceptionCode.INVALID_FILE_SIZE, errorMessage);
                        m_state = NetworkModule.DownloadMode.HALT;
                    }

                    // 진행 현황 알림
                    if (null != m_downloadPrgress)
                    {
                        // Reports bytes received out of the file size, and finished files out of
                        // the total. Once a file's last chunk has arrived, the finished count
                        // already includes that file.
                        ProgressInfo info = new ProgressInfo(
                            fileSize - m_currentFile.GetRemainFileSize(), fileSize,
                            m_currentFileCount, m_totalFileCount, m_currentFile.GetFileName());
                        m_downloadPrgress(info);
                    }
                }
            }
        }

        // 경로가 게임 폴더 안에 있는지 확인
        private bool IsInsideWorkingPath(string path)
        {
            // Both paths pass through Path.GetFullPath, so ".." segments are resolved before the
            // comparison. An empty working path means the current directory.
            try
            {
                string workingPath = m_network.GetWorkingPath();
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(workingPath) ? "." : workingPath);
                // The trailing separator stops a sibling folder from matching by prefix: with base
                // "C:\game\", the path "C:\game2\a.dat" fails while "C:\game\a.dat" passes.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, as Windows paths do.
                if (fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                m_state = NetworkModule.DownloadMode.CLOSE;
                m_network.AddException(ExceptionCode.FAIL_TO_CREATE_PATH, String.Format("invalid file path : {0}", path));
                return false;
            }
            catch (Exception e)
            {
                m_state = NetworkModule.DownloadMode.CLOSE;
                m_network.AddException(ExceptionCode.FAIL_TO_CREATE_PATH, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates every folder up to the last backslash, and only '\\' counts as a separator. A
        /// path with no backslash creates nothing and returns true.
        /// </summary>
        private bool CreateDirectoriesFromFilePath(string path)
        {
            try
            {
                int index = path.LastIndexOf('\\');
                if (index >= 0)
                {
                    Directory.CreateDirectory(path.Substring(0, index));
                }
            }
            catch (Exception e)
            {
                m_state = NetworkModule.DownloadMode.CLOSE;
                m_network.AddException(ExceptionCode.FAIL_TO_CREATE_PATH, e.Message);
                return false;
            }
            return true;
        }

        // 타임스탬프
        private void ProcessTimestamp(byte[] buffer)
        {
            // Stored on the current file, where GetCurrentTimestamp reads it.
            int timestamp = NetworkUtil.ToInteger(buffer, 0);

            m_currentFile.SetTimestamp(timestamp);

            // 모든 파일을 받았으면 종료
            if (m_currentFileCount == m_totalFileCount)
            {
                // The count is compared only after each file's timestamp has been read, so the
                // last timestamp is stored before CLOSE.
                m_state = NetworkModule.DownloadMode.CLOSE;
                m_network.PrintLog("[Download End]");
            }
            else
            {
                m_state = NetworkModule.DownloadMode.COMPRESSION_METHOD;
                m_network.PrintDevLog(string.Format("next timestamp : {0}", m_currentFile.GetTimestamp()));
            }
        }

        // 현 상태에서 받아야 할 길이 계산
        public int CalculateLengthToLoad()
        {
            // In the FILE state a 70000-byte file is read as 32768, 32768 and 4464 bytes.
            switch (m_state)
            {
                // File Count = 4byte
                case NetworkModule.DownloadMode.COUNT_OF_FILES:
                    return 4;

                case NetworkModule.DownloadMode.COMPRESSION_METHOD:
                    return 1;
                // Name의 길이를 받아옴 (Name Length = 1byte)
                case NetworkModule.DownloadMode.NAME_LENGTH:
                    return 1;
                // 파일 이름을 얻음 (이전 단계에서 Name Length로 길이를 받아옴)
                case NetworkModule.DownloadMode.NAME:
                    return m_currentFile.GetNameLength();
                // 파일 크기 (File Size = 4byte)
                case NetworkModule.DownloadMode.FILE_SIZE:
                    return 4;
                // 파일 데이터를 얻는다. (이전 단계에서 File Size로 길이를 받아옴)
                case NetworkModule.DownloadMode.FILE:
                    {
                        int remainFileSize = m_currentFile.GetRemainFileSize();
                        if ( remainFileSize >= 32768)
                        {
                            return 32768;
                        }
                        return remainFileSize;
                    }
                // Timestamp = 4byte
                case NetworkModule.DownloadMode.TIMESTAMP:
                    return 4;

                // Zero for CLOSE tells the caller there is nothing left to read.
                case NetworkModule.DownloadMode.CLOSE:
                    return 0;
                // Any state not listed, HALT included, records INVALID_DOWNLOAD_STATE and also
                // asks for zero bytes.
                default:
                    m_network.AddException(ExceptionCode.INVALID_DOWNLOAD_STATE, String.Format("value : {0}", m_state));
                    return 0;
            }
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so only real deletion errors are
        /// recorded, and processing continues after them.
        /// </summary>
        private void DeleteFileIfExist(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                m_network.AddException(ExceptionCode.FAIL_TO_DELETE_FILE, e.Message);
            }
        }
    }
}
