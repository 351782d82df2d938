/*
 * Reads a game folder, an update host, a command and optional trailing words from the command
 * line, then configures one L1UpdateProvider and runs that single command, printing progress and
 * finish reports. Jobs that run asynchronously go through RunUntilResult, which blocks on a static
 * event that the result callback sets. Queries print their answer at once. Whatever the command,
 * the last error and the recorded errors are printed before exit.
 */
using System;
using System.Threading;

namespace PRIRAVIO.Lineage1.Example
{
    /// <summary>
    /// The start of the library: creates the real L1UpdateProvider and runs one job per call.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Starts unset and is never reset, so it can serve one job only; Main runs at most one.
        /// </summary>
        private static ManualResetEvent m_resultArrived = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            // Folder, host and command are required; anything shorter prints usage and returns 1.
            if (args.Length < 3)
            {
                return Usage();
            }

            string command = args[2];
            ServerType serverType = ServerType.LIVE_KOREA;
            // The last argument counts as a server type only when there are at least four
            // arguments and it parses as a ServerType: "f h pack TEST" sets TEST, while "f h pack
            // original" fails the parse and leaves the provider's default.
            bool hasServerType = args.Length > 3 && Enum.TryParse(args[args.Length - 1], out serverType);
            // The option is args[3] only if an argument follows the ones already consumed: "f h
            // pack original TEST" gives "original", "f h pack TEST" gives null, and arguments past
            // the fifth are ignored.
            string option = args.Length > (hasServerType ? 4 : 3) ? args[3] : null;

            L1UpdateProvider provider = new L1UpdateProvider();
            provider.SetWorkingPath(args[0]);
            if (hasServerType)
            {
                provider.SetServerType(serverType);
            }
            // Set after the server type, so that no run reaches an address the code names.
            provider.SetUpdateHost(args[1]);

            provider.SetDownloadProgress(info => Console.WriteLine("download {0}: {1}/{2} bytes, file {3}/{4}",
                info.message, info.currentOrderInCurrentItem, info.totalOrderInCurrentItem, info.currentOrderInTotalItems, info.totalOrderInTotalItems));
            provider.SetPackingProgress(info => Console.WriteLine("packing {0}: {1}/{2}, {3}/{4} in all",
                info.message, info.currentOrderInCurrentItem, info.totalOrderInCurrentItem, info.currentOrderInTotalItems, info.totalOrderInTotalItems));
            provider.SetOptimizingProgress(info => Console.WriteLine("optimizing {0}: {1}/{2}",
                info.message, info.currentOrderInCurrentItem, info.totalOrderInCurrentItem));
            provider.SetFinishInfoCallback(info => Console.WriteLine("finish: {0}", info.state));
            // The result callback only wakes RunUntilResult; the outcome itself is printed by the
            // finish callback.
            provider.SetResultInfoCallback(info => m_resultArrived.Set());

            try
            {
                // Commands without options need option to be null, so an extra word falls through
                // to Usage.
                if (command == "download" && option == null)
                {
                    RunUntilResult(provider.StartDownload, provider.StopDownload);
                }
                else if (command == "restore" && option == null)
                {
                    RunUntilResult(provider.RestoreExecutableFiles, provider.StopDownload);
                }
                else if (command == "overview" && option == null)
                {
                    LineageUpdateOverview overview = provider.GetUpdateOverview();
                    Console.WriteLine("download files: {0}, packing files: {1}", overview.DownloadFileCount, overview.PackingFileCount);
                }
                else if (command == "recovery-overview" && option == null)
                {
                    Console.WriteLine("recovery files: {0}", provider.GetRecoveryOverview().RecoveryFileCount);
                }
                else if (command == "pack" && (option == null || option == "division" || option == "original"))
                {
                    provider.SetPackingVersion(option == "original" ? PackingVersion.ORIGINAL_PACKING : PackingVersion.DIVISION_PACKING);
                    RunUntilResult(provider.StartPacking, provider.StopPacking);
                    Console.WriteLine("end of packing: {0}", provider.IsEndPacking());
                }
                else if (command == "ncping" && (option == null || option == "on" || option == "off"))
                {
                    if (option != null)
                    {
                        provider.SetNCPingToUse(option == "on");
                    }
                    Console.WriteLine("ncping: {0}", provider.IsUsedNCPing() ? "on" : "off");
                }
                else
                {
                    // An unknown command, or an option the command does not take, returns 1 before
                    // any error report.
                    return Usage();
                }
            }
            catch (Exception e)
            {
                // A throwing call ends the command here, but the error report below still runs and
                // Main still returns 0.
                Console.WriteLine("failed: {0}", e.Message);
            }

            Console.WriteLine("last error: {0} {1}", provider.GetLastError().GetCode(), provider.GetLastError().GetMessage());
            foreach (ExceptionInfo error in provider.GetErrors())
            {
                Console.WriteLine("error: {0} {1}", error.GetCode(), error.GetMessage());
            }
            return 0;
        }

        /// <summary>
        /// Starts an asynchronous job and waits for its result callback. A line typed on standard
        /// input meanwhile stops the job; the end of input does not.
        /// </summary>
        private static void RunUntilResult(Action start, Action stop)
        {
            // Blocks on one line of standard input; as a background thread, a read still pending
            // does not keep the process alive after Main returns.
            Thread stopper = new Thread(() =>
            {
                // Null means input ended, e.g. redirected from an empty file, so the job is left
                // to finish.
                if (Console.In.ReadLine() != null)
                {
                    Console.WriteLine("stop asked");
                    stop();
                }
            });
            stopper.IsBackground = true;

            // The job starts before the stopper thread, so stop is never called on a job not yet
            // started.
            start();
            stopper.Start();
            m_resultArrived.WaitOne();
        }

        private static int Usage()
        {
            Console.WriteLine("usage: Example.exe <game folder> <update host> <command> [server type]");
            Console.WriteLine("commands: download, restore, overview, recovery-overview, pack [original|division], ncping [on|off]");
            Console.WriteLine("server types: " + string.Join(", ", Enum.GetNames(typeof(ServerType))));
            return 1;
        }
    }
}
