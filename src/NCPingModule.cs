/*
 * Keeps one on/off setting in three places: a cached int, a four-byte file under the updater's
 * working path, and TCP values in the Windows registry. IsNCPingUse loads the file only while the
 * cache holds -1. SetNCPing sets the cache, then writes the registry, then writes the file. The
 * three private steps catch their own errors and log them through the updater instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PRIRAVIO.Lineage1
{
    public class NCPingModule
    {
        private const string PING_FILE_NAME = "ping.sev";
        /// <summary>
        /// XOR undoes itself, so SavePing and LoadPing use this one key in both directions.
        /// </summary>
        private const int PING_DESCRYPTION_KEY = 67305985; // 0x04030201

        private L1UpdateProvider m_updater;
        /// <summary>
        /// -1 means not known yet: no file, or a failed read. 1 means on, and any other value
        /// counts as off in IsNCPingUse.
        /// </summary>
        private int m_ncpingValue = -1;

        public NCPingModule(L1UpdateProvider updater)
        {
            m_updater = updater;
        }

        public bool IsNCPingUse()
        {
            if (m_ncpingValue == -1)
            {
                // A missing or unreadable file leaves -1 in place, so the next call tries the file
                // again.
                LoadPing();
            }

            return (m_ncpingValue == 1);
        }

        public void SetNCPing(bool isUsed)
        {
            // A failed registry write is only logged, so the file is still saved afterwards.
            m_ncpingValue = isUsed ? 1 : 0;
            RegistPing();
            SavePing();
        }

        private void LoadPing()
        {
            try
            {
                FileInfo inf = new FileInfo(m_updater.GetWorkingPath() + PING_FILE_NAME);
                if (inf.Exists)
                {
                    FileStream outStream = inf.OpenRead();
                    Byte[] outByteArray = new Byte[4];
                    outStream.Read(outByteArray, 0, 4);

                    // BitConverter reads the bytes in the machine's own order, the same order
                    // SavePing writes them in.
                    m_ncpingValue = BitConverter.ToInt32(outByteArray, 0) ^ PING_DESCRYPTION_KEY;

                    outStream.Close();
                }
                else
                {
                    m_ncpingValue = -1;
                }
            }
            catch (Exception ex)
            {
                m_ncpingValue = -1;
                m_updater.PrintLog(ex.Message);
            }
        }

        private void SavePing()
        {
            try
            {
                FileInfo inf = new FileInfo(m_updater.GetWorkingPath() + PING_FILE_NAME);
                // The unknown marker is never written to disk.
                if (m_ncpingValue != -1)
                {
                    // OpenWrite writes from the start of the file. The value is always four bytes,
                    // so it replaces the earlier value in place.
                    FileStream inStream = inf.OpenWrite();
                    inStream.Write(BitConverter.GetBytes(m_ncpingValue ^ PING_DESCRYPTION_KEY), 0, 4);

                    inStream.Close();
                }
            }
            catch (Exception ex)
            {
                m_updater.PrintLog(ex.Message);
            }
        }

        private void RegistPing()
        {
            try
            {
                // These keys sit under HKLM, which normally needs administrator rights. A denied
                // write throws, lands in the catch, and skips the interface loop.
                RegistryKey ntSubKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\MSMQ\\Parameters\\");
                ntSubKey.SetValue("TCPNoDelay", m_ncpingValue);
                ntSubKey.Close();

                RegistryKey subKey = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\");
                string[] items = subKey.GetSubKeyNames();

                foreach (string item in items)
                {
                    // CreateSubKey opens the key writable, which SetValue below needs.
                    RegistryKey subKeyInner = Registry.LocalMachine.CreateSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\") + item);
                    // Only interfaces that have a DHCP default gateway get the value.
                    if (subKeyInner.GetValue("DhcpDefaultGateway") != null)
                    {
                        // Every matching interface gets the same 1 or 0.
                        subKeyInner.SetValue("TcpAckFrequency", m_ncpingValue);
                    }
                    subKeyInner.Close();
                }
                subKey.Close();
            }
            catch (Exception ex)
            {
                m_updater.PrintLog(ex.Message);
            }
        }
    }
}
