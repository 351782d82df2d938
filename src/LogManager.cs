/*
 * Appends timestamped lines to L1Updater.log in the working path. The file opens in append mode on
 * the first PrintLine and stays open. If opening fails, the flag stays false and the next call
 * tries again. Every exception is swallowed, so a logging failure never reaches the caller.
 */
using System;
using System.Text;
using System.IO;

namespace PRIRAVIO.Lineage1
{
    internal class LogManager
    {
        private L1UpdateProvider m_updater;

        private const string FILE_NAME = "L1Updater.log";
        private FileStream m_fileStream;
        private bool m_isOpened;

        public LogManager(L1UpdateProvider updater)
        {
            m_updater = updater;
            m_isOpened = false;
        }
        
        public void PrintLine(string text)
        {
            try
            {
                if (false == m_isOpened)
                {
                    OpenFile();
                }

                if (m_isOpened)
                {
                    DateTime currentTime = DateTime.Now;
                    // Each line is the local time as yy/MM/dd HH:mm:ss in brackets, a tab, the
                    // text and a newline.
                    byte[] newLine = new UTF8Encoding(true).GetBytes(string.Format("[{0:yy/MM/dd HH:mm:ss}]\t{1}\n", currentTime, text));
                    m_fileStream.Write(newLine, 0, newLine.Length);
                }
            }
            catch (Exception)
            {
                // Not Used
            }
        }

        private void OpenFile()
        {
            string path = m_updater.GetWorkingPath() + FILE_NAME;
            m_fileStream = File.Open(path, FileMode.Append);
            m_isOpened = true;
        }
    }
}
