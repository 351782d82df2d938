/*
 * Turning the latency option on must persist in the working folder, so a second provider on that
 * folder reads it back. It must also set a registry value, and turning the option off must persist
 * in the same way.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PRIRAVIO.Lineage1.Tests
{
    public class NCPingTests
    {
        [Fact]
        public void TheLatencyOptionIsKeptInPingSevAndTheRegistry()
        {
            Launcher launcher = new Launcher();
            Assert.False(launcher.Provider.IsUsedNCPing());

            launcher.Provider.SetNCPingToUse(true);

            // A fresh provider has no state in memory, so reading true here proves the setting was
            // stored in the folder.
            L1UpdateProvider next = new L1UpdateProvider();
            next.SetWorkingPath(launcher.Folder);
            Assert.True(next.IsUsedNCPing());
            // ping.sev holds the flag XORed with a fixed mask, as four bytes in machine byte
            // order.
            Assert.Equal(BitConverter.GetBytes(1 ^ 0x04030201), File.ReadAllBytes(launcher.PathOf("ping.sev")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\MSMQ\\Parameters"))
            {
                // Reads HKLM, so the test depends on the machine running it allowing that read.
                Assert.Equal(1, key.GetValue("TCPNoDelay"));
            }

            next.SetNCPingToUse(false);
            L1UpdateProvider last = new L1UpdateProvider();
            last.SetWorkingPath(launcher.Folder);
            // Turning the option off through one provider is visible to the next one.
            Assert.False(last.IsUsedNCPing());
        }
    }
}
