/*
 * Launcher binds an L1UpdateProvider to a new temporary folder and records what its callbacks
 * report: finish states and each kind of progress report go into public lists. A result callback
 * signals an event, which lets Run block until an asynchronous job ends. Tests set up input files
 * with WriteFile, start a job through Run, and then inspect the lists, the folder and Errors().
 * Field initializers run before the constructor body, so the folder already exists when
 * SetWorkingPath receives it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PRIRAVIO.Lineage1.Tests
{
    /// <summary>
    /// A provider on a new game folder, with what its callbacks report.
    /// </summary>
    public class Launcher
    {
        /// <summary>
        /// Reference point for WriteFile's conversion of a UTC write time to Unix seconds.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public L1UpdateProvider Provider = new L1UpdateProvider();
        public string Folder = MakeFolder();
        public List<FinishInfo.FinishState> Finishes = new List<FinishInfo.FinishState>();
        public List<ProgressInfo> Downloads = new List<ProgressInfo>();
        public List<ProgressInfo> Packings = new List<ProgressInfo>();
        public List<ProgressInfo> Optimizings = new List<ProgressInfo>();
        /// <summary>
        /// Auto-reset: a Set that fires before WaitOne is kept, and each wait consumes one signal,
        /// so a second Run on the same launcher waits for a new result callback.
        /// </summary>
        private AutoResetEvent m_result = new AutoResetEvent(false);

        public Launcher()
        {
            // The working path is set before any callback and before any job starts.
            Provider.SetWorkingPath(Folder);
            Provider.SetFinishInfoCallback(info => Finishes.Add(info.state));
            Provider.SetDownloadProgress(info => Downloads.Add(info));
            Provider.SetPackingProgress(info => Packings.Add(info));
            Provider.SetOptimizingProgress(info => Optimizings.Add(info));
            // Only this callback ends Run's wait; a test that replaces another callback, such as
            // packing progress, stops that list from filling but leaves Run working.
            Provider.SetResultInfoCallback(info => m_result.Set());
        }

        public static string MakeFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each launcher gets its own
            // folder under the temp path; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "l1-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts an asynchronous job and waits for its result callback.
        /// </summary>
        public void Run(Action start)
        {
            start();
            // If no result callback arrives within 60 seconds, the test fails with this message.
            Assert.True(m_result.WaitOne(TimeSpan.FromSeconds(60)), "no result callback");
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public void WriteInt(string name, int value)
        {
            // Writes four bytes in the machine's byte order; ReadInt reads them back the same way.
            File.WriteAllBytes(PathOf(name), BitConverter.GetBytes(value));
        }

        public int ReadInt(string name)
        {
            return BitConverter.ToInt32(File.ReadAllBytes(PathOf(name)), 0);
        }

        public string[] Errors()
        {
            List<string> errors = new List<string>();
            foreach (ExceptionInfo error in Provider.GetErrors())
            {
                // Codes are compared as text, so tests can match them against string arrays.
                errors.Add(error.GetCode().ToString());
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Writes a file under root ('/' between folders) and returns its time in Unix seconds.
        /// </summary>
        public static int WriteFile(string root, string name, string text, int day = 1)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The day must lie between 1 and 31, or DateTime throws; each extra day adds 86400 to
            // the returned seconds.
            DateTime written = new DateTime(2020, 1, day, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, written);
            // Tests can compare this value with timestamps the provider records for the file.
            return (int)(written - Epoch).TotalSeconds;
        }
    }
}
