/*
 * Keeps the local list timestamps (time.dat, or test_time.dat for the TEST server, and
 * restime.dat) and the server id from serverid.dat, each stored as 4 raw bytes in the working
 * path. Load reads all three and raises a need-to-load flag when a timestamp has changed. The
 * Write methods take a new timestamp from the server and save it to disk. FinishLoad clears the
 * flag and starts a 3000 ms timer whose handler sets it again, so a finished load counts as
 * current only briefly.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;

namespace PRIRAVIO.Lineage1
{
    public class LauncherFileController
    {
        // 리스트 파일을 읽어오고 새 리스트 파일을 받아야되는지 여부를 검사함
        public bool Load()
        {
            // Any read failure or a zero timestamp ends the load with false; the helper that threw
            // has already recorded the error.
            try
            {
                // The file-list name is chosen again on each Load, so a change of server type
                // switches between the test and live files.
                RefreshTimestamp(ref m_fileList, ReadTimestamp(GetFileListName()));
                RefreshTimestamp(ref m_resList, ReadTimestamp(RES_LIST_NAME));
                m_serverId = ReadServerId();
            }
            catch (Exception)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Replaces the whole Timestamp object, name included, only when the value differs. Equal
        /// values leave the flag unchanged.
        /// </summary>
        private void RefreshTimestamp(ref Timestamp fileList, Timestamp newFileList)
        {
            if (fileList.GetTimestamp() != newFileList.GetTimestamp())
            {
                m_needToLoad = true;
                fileList = newFileList;
            }
        }
        /// <summary>
        /// Updates the value in place and keeps the file name chosen earlier.
        /// </summary>
        private void RefreshTimestamp(ref Timestamp fileList, int newTimestamp)
        {
            if (fileList.GetTimestamp() != newTimestamp)
            {
                fileList.SetTimestamp(newTimestamp);
                m_needToLoad = true;
            }
        }

        // 타임스템프 파일을 읽어서 타임스탬프 값을 리턴
        private Timestamp ReadTimestamp(string fileName)
        {
            byte[] buffer = ReadLocalFile(fileName, 0, TIMESTAMP_FILE_SIZE);

            Timestamp timestamp = new Timestamp(fileName);
            // Read in host byte order, matching how WriteTimestamp stores the value with
            // BitConverter.GetBytes.
            timestamp.SetTimestamp(BitConverter.ToInt32(buffer,0));

            m_network.PrintLog(String.Format("{0} timestamp : {1}", fileName, timestamp.GetTimestamp()));

            // Zero is rejected, so a valid read always differs from a fresh Timestamp, which
            // starts at 0. The first Load therefore always sets the flag.
            if (timestamp.GetTimestamp() == 0)
            {
                m_network.AddException(ExceptionCode.FAIL_TO_WRITE_TIMESTAMP_FILE, "타임스탬프 값이 유효하지 않습니다.");
                throw new Exception();
            }

            return timestamp;
        }

        // Timestamp는 파일로 서버에서 보낸 값을 받아서 씀
        // 클라이언트가 중간에 조작한 값을 받았으면 정상적인 체크를 할 수 없으니 처음부터 다시 받게 함
        public void WriteFileList(int timestamp)
        {
            // A changed value also raises the need-to-load flag before it is saved.
            RefreshTimestamp(ref m_fileList, timestamp);
            WriteTimestamp(m_fileList);
        }
        // 10.10.12 추가
        public void WriteResList(int timestamp)
        {
            RefreshTimestamp(ref m_resList, timestamp);
            WriteTimestamp(m_resList);
        }

        //10.10.12 수정
        private void WriteTimestamp(Timestamp timestamp)
        {
            try
            {
                FileInfo file = new FileInfo(m_network.GetWorkingPath() + timestamp.GetName());
                byte[] buffer = BitConverter.GetBytes(timestamp.GetTimestamp());
                // OpenWrite does not truncate, but exactly 4 bytes are written from the start,
                // which replaces a 4-byte timestamp file in full.
                using (FileStream inFile = file.OpenWrite())
                {
                    inFile.Write(buffer, 0, TIMESTAMP_FILE_SIZE);
                    inFile.Close();
                }
            }
            catch (Exception e)
            {
                // Write errors are recorded but not rethrown, so the in-memory value stays updated
                // even when the file is not.
                m_network.AddException(ExceptionCode.FAIL_TO_WRITE_TIMESTAMP_FILE, e.Message);
            }
        }

        private int ReadServerId()
        {
            // Read as a raw 4-byte integer in host byte order, like the timestamps.
            byte[] b = ReadLocalFile("serverid.dat", 0, 4);
            return BitConverter.ToInt32(b, 0);
        }

        private byte[] ReadLocalFile(string fileName, int offset, int size)
        {
            byte[] fileContents = new byte[size];

            try
            {
                FileInfo file = new FileInfo(m_network.GetWorkingPath() + fileName);
                using (FileStream inFile = file.OpenRead())
                {
                    inFile.Read(fileContents, offset, size);
                    inFile.Close();
                }
            }
            catch (Exception e)
            {
                // Records the error and rethrows it, so Load catches it and returns false.
                m_network.AddException(ExceptionCode.FAIL_TO_READ_LOCAL_FILE, e.Message);
                throw e;
            }

            return fileContents;
        }

        public int GetTimestamp(TimestampType type)
        {
            switch(type)
            {
                case TimestampType.MAIN:
                {
                    return m_fileList.GetTimestamp();
                }
                case TimestampType.RESOURCE:
                {
                    return m_resList.GetTimestamp();
                }
            }
            // Any other type gives 0.
            return 0;
        }

        public int GetServerId()
        {
            return m_serverId;
        }

        public void SetServerId(int id)
        {
            m_serverId = id;
        }

        // 앞으로 다시 로드해야하는지
        public bool NeedToLoad()
        {
            return m_needToLoad;
        }

        public void FinishLoad()
        {
            // After 3000 ms CacheReset sets the flag back, even if nothing on disk has changed.
            m_cacheResetTimer.Start();
            m_needToLoad = false;
        }

        /// <summary>
        /// Runs on a timer thread. Stopping the timer here makes it fire once per FinishLoad.
        /// </summary>
        private void CacheReset(object sender, ElapsedEventArgs e)
        {
            m_needToLoad = true;
            m_cacheResetTimer.Stop();
        }

        private class Timestamp
        { 
            private string m_name;
            private int m_timestamp;

            public Timestamp(string fileName)
            {
                m_name = fileName;
                m_timestamp = 0;
            }

            public string GetName()
            {
                return m_name;
            }

            public int GetTimestamp()
            {
                return m_timestamp;
            }

            public void SetTimestamp(int timestamp)
            {
                m_timestamp = timestamp;
            }
        }

        private const string FILE_LIST_NAME         = "time.dat";
        private const string FILE_LIST_NAME_TEST    = "test_time.dat";
        private const string RES_LIST_NAME          = "restime.dat";
        private const int TIMESTAMP_FILE_SIZE = 4;

        //10.10.12 추가
        public enum TimestampType
        {
            MAIN, RESOURCE
        }

        private NetworkModule m_network;
        private int m_serverId;

        //10.10.12 수정
        private Timestamp m_fileList = new Timestamp(FILE_LIST_NAME);
        private Timestamp m_resList = new Timestamp(RES_LIST_NAME);

        /// <summary>
        /// Interval of m_cacheResetTimer, in milliseconds.
        /// </summary>
        const int CACHE_RESET_TIME = 3000; //ms
        private bool m_needToLoad = true;
        private System.Timers.Timer m_cacheResetTimer = new System.Timers.Timer(CACHE_RESET_TIME);

        public LauncherFileController(NetworkModule network)
        {
            m_network = network;
            // Replaces the name from the field initializer with the one for the current server
            // type, read from the network module at construction.
            m_fileList = new Timestamp( GetFileListName() );
            m_cacheResetTimer.Elapsed += CacheReset;
        }

        private string GetFileListName()
        {
            if( m_network.GetServerType() == ServerType.TEST )
            {
                return FILE_LIST_NAME_TEST;
            }
            else
            {
                return FILE_LIST_NAME;
            }
        }
    }
}
