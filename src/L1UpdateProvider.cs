/*
 * Public entry point of the updater library. It builds the log, network, packing and NCPing
 * modules, hands each one a reference to itself, and forwards settings, callbacks and queries to
 * them. StartDownload, RestoreExecutableFiles and StartPacking each reset the shared ResultInfo
 * and run their work on a background thread through delegate BeginInvoke. When that work ends,
 * WorkingCallback passes the ResultInfo to the registered result callback. Errors recorded through
 * AddExceptionalStatus and log lines sent to PrintLog both end up here.
 */
using System;
using System.Collections;

namespace PRIRAVIO.Lineage1
{
    public class L1UpdateProvider
    {
        private NetworkModule m_networkModule;
        private PackingModule m_packingModule;
        private NCPingModule m_ncpingModule;
        /// <summary>
        /// Defaults to LIVE_KOREA until SetServerType is called; in this class only IsDevServer
        /// reads it.
        /// </summary>
        private ServerType m_serverType = ServerType.LIVE_KOREA;
        private LogManager m_logManager;
        private ResultInfo m_resultInfo;
        private ResultInfoCallback m_resultInfoCallback;

        /// <summary>
        /// The default is the current directory, already ending in the backslash that
        /// SetWorkingPath guarantees.
        /// </summary>
        private string m_workingPath = ".\\";

        //LineageUpdater라이브러리의 대리자 함수를 사용
        public delegate void AsyncDelegateCaller();

        public void SetServerType(ServerType serverType)
        {
            // Must be stored before IsDevServer is called two lines below, because that method
            // reads this field.
            m_serverType = serverType;
            m_networkModule.SetServerType(serverType);
            m_packingModule.SetDevServer(IsDevServer());
        }

        public void SetPackingVersion(PackingVersion version)
        {
            m_packingModule.SetPackingVersion(version);
        }

        public void SetUpdateHost(string hostName)
        {
            m_networkModule.SetUpdateHost(hostName);
        }

        public bool IsDevServer()
        {
            // DEV_ALPHA, DEV_BETA and SANDBOX_BETA count as dev servers for packing.
            return m_serverType == ServerType.DEV_ALPHA || m_serverType == ServerType.DEV_BETA || m_serverType == ServerType.SANDBOX_BETA;
        }

        public void SetDownloadProgress(StatusProgress downloadProgress)
        {
            m_networkModule.SetDownloadProgress(downloadProgress);
        }

        public void SetPackingProgress(StatusProgress packingProgress)
        {
            m_packingModule.SetPackingProgress(packingProgress);
        }

        public void SetOptimizingProgress(StatusProgress optimizingProgress)
        {
            m_packingModule.SetOptimizingProgress(optimizingProgress);
        }

        /// <summary>
        /// Both modules get the same callback, so either one can report the end of its run.
        /// </summary>
        public void SetFinishInfoCallback(FinishInfoCallback finishInfoCallback)
        {
            m_networkModule.SetFinishInfoCallback(finishInfoCallback);
            m_packingModule.SetFinishInfoCallback(finishInfoCallback);
        }

        public L1UpdateProvider()
        {
            // Each module receives this provider. ResultInfo is created once and reused across
            // runs through Reset.
            m_logManager = new LogManager(this);
            m_networkModule = new NetworkModule(this);
            m_packingModule = new PackingModule(this);
            m_ncpingModule = new NCPingModule(this);

            m_resultInfo = new ResultInfo(this);
        }

        public void SetResultInfoCallback(ResultInfoCallback callback)
        {
            m_resultInfoCallback = callback;
        }

        // 다른 클래스에서 다운로드 시작 요청을 위한 추가 함수
        public void StartDownload()
        {
            // Clears the errors of the previous run before the new one starts, because the same
            // ResultInfo object is reused.
            m_resultInfo.Reset();
            // Exceptions are caught inside the body so that EndInvoke in WorkingCallback has
            // nothing to rethrow. For downloads the catch only calls SendException and adds no
            // error of its own.
            AsyncDelegateCaller delegateCaller = () =>
            {
                try
                {
                    m_networkModule.DownloadFromUpdateD();
                }
                catch (Exception)
                {
                    m_networkModule.SendException();
                }
            };
            // Returns at once. The body runs on a thread-pool thread, and WorkingCallback runs on
            // that thread when the body finishes.
            delegateCaller.BeginInvoke(WorkingCallback, delegateCaller);
        }

        public delegate void WorkingCallbackDelegate(IAsyncResult result);

        public void WorkingCallback(IAsyncResult result)
        {
            AsyncDelegateCaller caller = result.AsyncState as AsyncDelegateCaller;
            // Runs on the worker thread, not the caller's, and is skipped when no callback has
            // been set.
            m_resultInfoCallback?.Invoke(m_resultInfo);
            // EndInvoke would rethrow an exception from the body, so download, recovery and
            // packing each catch their own.
            caller.EndInvoke(result);
        }

        public LineageUpdateOverview GetUpdateOverview()
        {
            LineageUpdateOverview overview = new LineageUpdateOverview();

            DownloadInfo downloadInfo = m_networkModule.GetFileCount();
            // Download files are the main and resource lists together. Pack-target files count
            // toward packing, along with the packing module's own count.
            overview.DownloadFileCount = downloadInfo.MainFileCount + downloadInfo.ResFileCount;
            overview.PackingFileCount = downloadInfo.PackFileCount + m_packingModule.GetFileCount();

            return overview;
        }

        public LineageRecoveryOverview GetRecoveryOverview()
        {
            LineageRecoveryOverview overview = new LineageRecoveryOverview();
            overview.RecoveryFileCount = m_networkModule.GetRecoveryFileCount();
            return overview;
        }

        public void RestoreExecutableFiles()
        {
            m_resultInfo.Reset();

            AsyncDelegateCaller delegateCaller = () =>
            {
                try
                {
                    m_networkModule.RecoveryExecutableFiles();
                }
                catch (Exception)
                {
                    m_networkModule.SendException();
                }
            };
            delegateCaller.BeginInvoke(WorkingCallback, delegateCaller);
        }

        public bool IsEndDownload()
        {
            return m_networkModule.IsEndDownload();
        }

        public void StopDownload()
        {
            m_networkModule.StopDownload();
        }

        public bool IsUsedNCPing()
        {
            return m_ncpingModule.IsNCPingUse();
        }

        public void SetNCPingToUse(bool isUsed)
        {
            m_ncpingModule.SetNCPing(isUsed);
        }

        public void StartPacking()
        {
            m_resultInfo.Reset();

            AsyncDelegateCaller delegateCaller = () =>
            {
                try
                {
                    m_packingModule.StartPacking();
                }
                catch (Exception e)
                {
                    // Unlike the download and recovery paths, packing records FAIL_TO_PACK with
                    // the exception message before signalling.
                    AddExceptionalStatus(ExceptionCode.FAIL_TO_PACK, e.Message);
                    // The network module holds the same finish callback as the packing module.
                    m_networkModule.SendException();
                }
            };
            delegateCaller.BeginInvoke(WorkingCallback, delegateCaller);
        }

        public bool IsEndPacking()
        {
            return m_packingModule.IsEndPacking();
        }

        public void StopPacking()
        {
            m_packingModule.StopPacking();
        }

        public void SetWorkingPath(string workingPath)
        {
            // Names are appended straight onto this string elsewhere, so a missing trailing
            // backslash is added: "C:\game" becomes "C:\game\".
            if (false == workingPath.EndsWith("\\"))
            {
                workingPath = workingPath + "\\";
            }

            // LogManager opens its file under the working path on the first PrintLine, so changing
            // the path later does not move a log that is already open.
            m_workingPath = workingPath;
        }

        public string GetWorkingPath()
        {
            return m_workingPath;
        }

        public void PrintLog(string text)
        {
            m_logManager.PrintLine(text);
        }

        public void AddExceptionalStatus(ExceptionCode currentStatus, string message)
        {
            m_resultInfo.AddException(currentStatus, message);
        }

        public ExceptionInfo GetLastError()
        {
            return m_resultInfo.GetLastError();
        }

        public ArrayList GetErrors()
        {
            return m_resultInfo.GetErrors();
        }

        public delegate void StatusProgress(ProgressInfo progressInfo);
        public delegate void ResultInfoCallback(ResultInfo info);
        public delegate void FinishInfoCallback(FinishInfo info);
    }
}
