/*
 * Tracks one file being received: its name, compression, expected and received byte counts and
 * timestamp, all relative to the game folder passed to the constructor. A caller sets the
 * compression, name and size before data arrives, then reports each chunk to IsFinishedDownload.
 * When the running total equals the size, the compressed file on disk is decompressed to the plain
 * name and the compressed copy is deleted.
 */
using System.IO;

namespace PRIRAVIO.Lineage1
{
    class CurrentDownloadFile
    {
        public enum CompressMethod
        {
            NONE   = 0x00, 
            GZIP   = 0x01, 
            BROTLI = 0x02, 
        }

        /// <summary>
        /// Stays at its default NONE until SetCompressMethod is called. NONE means no suffix and no
        /// decompression step, so the downloaded file is already the final one.
        /// </summary>
        private CompressMethod m_compressMethod;

        // 파일 이름
        private string m_name;
        // 파일 이름 길이
        private int m_nameLength;
        // 파일 크기
        private int m_fileSize;
        // 타임스탬프
        private int m_timestamp;
        // 현재 받은 파일 크기
        private int m_currentReceiveFileSize;
        // 파일 받는 경로 (게임 폴더)
        private string m_workingPath;

        public CurrentDownloadFile(string workingPath)
        {
            m_workingPath = workingPath;
        }

        public CompressMethod GetCompressMethod()
        {
            return m_compressMethod;
        }

        public void SetCompressMethod(CompressMethod method)
        { 
            m_compressMethod = method;
        }

        /// <summary>
        /// Gives the name under which chunks are stored on disk. "a\b.dat" becomes "a\b.dat.gz" for
        /// GZIP or "a\b.dat.bro" for BROTLI, and stays "a\b.dat" for NONE.
        /// </summary>
        public string GetCompressedFileName()
        {
            switch (m_compressMethod)
            {
                case CompressMethod.GZIP:
                    return m_name + ".gz";
                case CompressMethod.BROTLI:
                    return m_name + ".bro";
            }

            return m_name;
        }

        public string GetFileName()
        {
            return m_name;
        }

        public void SetFileName(string name)
        {
            m_name = name;
        }

        public int GetNameLength()
        {
            return m_nameLength;
        }

        public void SetNameLength(int length)
        {
            m_nameLength = length;
        }

        public int GetFileSize()
        {
            return m_fileSize;
        }

        /// <summary>
        /// Bytes still expected. For example, a size of 100000 after 65536 bytes received gives
        /// 34464.
        /// </summary>
        public int GetRemainFileSize()
        {
            return m_fileSize - m_currentReceiveFileSize;
        }

        /// <summary>
        /// Setting the size starts a new file, so the received count goes back to zero.
        /// </summary>
        public void SetFileSize(int size)
        {
            m_fileSize = size;
            m_currentReceiveFileSize = 0;
        }

        public int GetTimestamp()
        {
            return m_timestamp;
        }

        public void SetTimestamp(int timestamp)
        {
            m_timestamp = timestamp;
        }

        /// <summary>
        /// Adds the chunk size to the running total and reports completion only when the total
        /// matches the size exactly. With a size of 100000 and chunks of 32768, 32768, 32768 and
        /// 1696, only the fourth call returns true and triggers decompression. An exception from
        /// decompression propagates to the caller.
        /// </summary>
        public bool IsFinishedDownload(int size)
        {
            m_currentReceiveFileSize += size;
            if (m_currentReceiveFileSize == m_fileSize)
            {
                DecompressFile();
                return true;
            }
            return false;
        }

        private void DecompressFile()
        {
            // Paths are built by plain concatenation, so the working path must end with its
            // separator.
            string decompressedFilePath = m_workingPath + m_name;
            if (m_compressMethod == CompressMethod.GZIP)
            {
                string compressedFilePath = m_workingPath + GetCompressedFileName();
                // Passes the plain and compressed paths to PackingLibrary, then deletes the
                // compressed copy only if that call returns without throwing.
                PackingLibrary.DecompressByGzipToFile(decompressedFilePath, compressedFilePath);
                DeleteFile(compressedFilePath);
            }
            else if (m_compressMethod == CompressMethod.BROTLI)
            {
                string compressedFilePath = m_workingPath + GetCompressedFileName();
                PackingLibrary.DecompressByBrotliToFile(decompressedFilePath, compressedFilePath);
                DeleteFile(compressedFilePath);
            }
        }

        private void DeleteFile(string path)
        {
            FileInfo file = new FileInfo(path);
            file.Delete();
        }
    }
}
