/*
 * Packs loose files from type-named folders under the working path into pack archives, one folder
 * at a time, then deletes the files that went in. StartPacking resets the counters and runs the
 * folder sequence for the chosen PackingVersion. Each folder goes through PackFile or
 * PackSplitFile, which build a PackingLibrary or a SplitedPackingLibrary and hand it to the shared
 * Packing loop through IPackingLibrary. A sequence stops at the first folder that is cancelled or
 * fails, reporting CANCELED or HALT; DONE is sent only after every folder succeeds.
 * SplitedPackingLibrary spreads files over numbered packs by a hash of the file name, with an
 * optional extra pack that receives only removals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace PRIRAVIO.Lineage1
{
    //+--------------------------------------------------------------------------------+
    //| Packing Module                                                                 |
    //+--------------------------------------------------------------------------------+
    public class PackingModule
    {
        /// <summary>
        /// Longer names are skipped and their files stay on disk. On dev servers each one is also
        /// reported as EXCEED_FILE_NAME.
        /// </summary>
        public const int MAX_FILE_NAME_LENGTH = 100;

        private L1UpdateProvider.StatusProgress m_packingProgress = null;
        private L1UpdateProvider.StatusProgress m_optimizingProgress = null;
        private L1UpdateProvider.FinishInfoCallback m_finishInfoCallback = null;
        private L1UpdateProvider m_updater = null;

        private PackingVersion m_packingVersion = PackingVersion.DIVISION_PACKING;
        private bool m_isDevServer = false;

        /// <summary>
        /// Handed to the packing libraries. It turns an internal error message into an exception
        /// tagged PACKING_LIBRARY_INTERNAL_ERROR. When that happens inside Packing, its catch
        /// records it as FAIL_TO_PACK.
        /// </summary>
        public delegate void InternalException(string message);
        private void InternalExceptionHandler(string message)
        {
            throw new Exception(string.Format("[{0}] : {1}", ExceptionCode.PACKING_LIBRARY_INTERNAL_ERROR.ToString(), message));
        }

        /// <summary>
        /// Progress counters: position and size within the current folder, then position and size
        /// across the whole run.
        /// </summary>
        private int m_currentFileNumberInCurrentPack = 0;
        private int m_totalFileCountInCurrentPack = 0;
        private int m_currentFileNumberInTotalPack = 0;
        private int m_totalFileCountInTotalPack = 0;

        private bool m_isEndPacking = false;
        /// <summary>
        /// Set by StopPacking and checked only at the start of each folder, so a folder already
        /// being packed runs to its end.
        /// </summary>
        private bool m_isCancelPacking = false;

        public PackingModule(L1UpdateProvider updater)
        {
            m_updater = updater;
        }

        public void SetPackingProgress(L1UpdateProvider.StatusProgress progress)
        {
            m_packingProgress = progress;
        }

        public void SetOptimizingProgress(L1UpdateProvider.StatusProgress progress)
        {
            m_optimizingProgress = progress;
        }

        public void SetFinishInfoCallback(L1UpdateProvider.FinishInfoCallback callback)
        {
            m_finishInfoCallback = callback;
        }

        public void SetDevServer(bool isDevServer)
        {
            m_isDevServer = isDevServer;
        }

        public void SetPackingVersion(PackingVersion version)
        {
            m_packingVersion = version;
        }

        public bool IsEndPacking()
        {
            return m_isEndPacking;
        }

        public void StopPacking()
        {
            m_isCancelPacking = true;
        }

        private void ResetCount()
        {
            m_currentFileNumberInCurrentPack = 0;
            m_totalFileCountInCurrentPack = 0;
            m_currentFileNumberInTotalPack = 0;
            m_totalFileCountInTotalPack = 0;
        }

        public void StartPacking()
        {
            ResetCount();

            m_isEndPacking = false;
            m_isCancelPacking = false;

            switch (m_packingVersion)
            {
                case PackingVersion.ORIGINAL_PACKING:
                    OriginalPacking();
                    break;
                case PackingVersion.DIVISION_PACKING:
                    DivisionPacking();
                    break;
            }

            // Set after failure and cancel too, so IsEndPacking means finished, not succeeded.
            m_isEndPacking = true;
        }

        public int GetFileCount()
        {
            return GetPackingFileCount(m_packingVersion);
        }

        private int GetCountInDirectory(string path)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                if (dirInfo.Exists)
                {
                    // Counts only files, not subfolders. A missing folder counts as 0, and so does
                    // one that throws, after recording INVALID_PATH.
                    return dirInfo.GetFiles().Length;
                }
            }
            catch (Exception e)
            {
                m_updater.AddExceptionalStatus(ExceptionCode.INVALID_PATH, e.Message);
            }

            return 0;
        }

        private int GetPackingFileCount(PackingVersion version)
        {
            string[] types = null;
            switch (version)
            {
                case PackingVersion.ORIGINAL_PACKING:
                    // These lists name the same folders each packing method visits, so the total
                    // matches the files those passes walk.
                    types = new string[] { "text", "tile", "sprite", "surf", "icon" };
                    break;
                case PackingVersion.DIVISION_PACKING:
                    types = new string[] { "data", "tile", "sprite", "image", "ui" };
                    break;
            }

            int count = 0;
            // An unknown version leaves types null and the count at 0.
            if (types != null)
            {
                foreach (string type in types)
                {
                    count += GetCountInDirectory(m_updater.GetWorkingPath() + type);
                }
            }

            return count;
        }

        private bool DivisionPacking()
        {
            m_totalFileCountInTotalPack = GetPackingFileCount(PackingVersion.DIVISION_PACKING);

            // && short-circuits, so folders after the first failure or cancel are never visited
            // and DONE is not sent. Sprite is split into 16 numbered packs plus an unsplit sprite
            // pack; image gets 16 numbered packs and no unsplit one.
            if (PackFile("data") == true &&
                PackFile("tile") == true &&
                PackSplitFile("sprite", "sprite", 16, true) == true &&
                PackSplitFile("image", "image", 16, false) == true &&
                PackFile("ui") == true)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.DONE));
                return true;
            }
            return false;
        }

        private bool OriginalPacking()
        {
            m_totalFileCountInTotalPack = GetPackingFileCount(PackingVersion.ORIGINAL_PACKING);

            // Sprite, surf and icon all go into the same sprite pack set, which each call opens
            // afresh.
            if (PackFile("text") == true &&
                PackFile("tile") == true &&
                PackSplitFile("sprite", "sprite", 16, true) == true &&
                PackSplitFile("surf", "sprite", 16, true) == true &&
                PackSplitFile("icon", "sprite", 16, true) == true)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.DONE));
                return true;
            }
            return false;
        }

        public bool PackFile(string type)
        {
            if (m_isCancelPacking)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.CANCELED));
                return false;
            }
            else if(GetCountInDirectory(m_updater.GetWorkingPath() + type) == 0)
            {
                // An empty or missing folder succeeds without creating a packer.
                return true;
            }

            m_updater.PrintLog(string.Format("workingPath = {0}, type = {1}", m_updater.GetWorkingPath(), type));
            PackingLibrary packer = new PackingLibrary(m_updater.GetWorkingPath(), type);
            bool result = Packing(type, packer);
            if(result == false)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.HALT));
            }
            // Finalized whether packing succeeded or not.
            packer.FinalizeCommander();

            return result;
        }

        public bool PackSplitFile(string type, string packName, int splitCount, bool useNonSplitPack)
        {
            if (m_isCancelPacking)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.CANCELED));
                return false;
            }
            else if (GetCountInDirectory(m_updater.GetWorkingPath() + type) == 0)
            {
                return true;
            }

            // packName, not type, names the packs, which lets several folders share one pack set.
            SplitedPackingLibrary packer = new SplitedPackingLibrary(m_updater.GetWorkingPath(), packName, splitCount, useNonSplitPack);
            bool result = Packing(type, packer);
            if (result == false)
            {
                m_finishInfoCallback?.Invoke(new FinishInfo(FinishInfo.FinishState.HALT));
            }
            packer.FinalizeCommander();

            return result;
        }

        private bool Packing(string type, IPackingLibrary packer)
        {
            try
            {
                m_updater.PrintLog("Pack Type : " + type);
                // The handler is installed before any library call. CheckAndTransformIndex then
                // reports whether any index changed, and true forces WriteIndex below even when no
                // file was added or removed.
                packer.SetExceptionInfo(InternalExceptionHandler);

                // Index 파일을 현재 Pc 에 맞게 인코딩 한다.
                // Index 파일의 이 부분도 현재 pc에 맞게 인코딩 되어 있기때문에, 먼저 디코딩 해줌
                bool indexTransformed = packer.CheckAndTransformIndex();

                // Files to delete once the index is saved: both the removed empty files and the
                // added ones.
                HashSet<string> packedFiles = new HashSet<string>();

                DirectoryInfo dirInfo = new DirectoryInfo(m_updater.GetWorkingPath() + type);

                // 파일들을 읽어서 index를 만들어낸다.
                m_currentFileNumberInCurrentPack = 0;
                // Size of this folder, used by the per-folder progress.
                m_totalFileCountInCurrentPack = dirInfo.GetFiles().Length;
                foreach (FileInfo info in dirInfo.GetFiles())
                {
                    if (m_isDevServer)
                    {
                        // On dev servers the read-only flag is cleared, because FileInfo.Delete
                        // fails on read-only files.
                        info.IsReadOnly = false;
                    }

                    // A zero-length file removes the entry of that name from the pack, and the
                    // empty file is deleted with the others.
                    if (info.Length == 0)
                    {
                        packer.RemoveElement(info.Name);
                        packedFiles.Add(info.FullName);
                        m_updater.PrintLog("Remove - " + info.FullName);
                    }
                    else if (info.Name.Length <= MAX_FILE_NAME_LENGTH)
                    {
                        // A file the packer refuses stays on disk and out of the delete set.
                        if (packer.AddElement(info.FullName) == true)
                        {
                            packedFiles.Add(info.FullName);
                            m_updater.PrintLog("Add - " + info.FullName);
                        }
                    }
                    else if (m_isDevServer)
                    {
                        m_updater.AddExceptionalStatus(ExceptionCode.EXCEED_FILE_NAME, string.Format("{0}파일명이 {1}자를 초과합니다. {1}자 이하로 변경하여 주세요.", info.Name, PackingModule.MAX_FILE_NAME_LENGTH));
                    }

                    if(m_packingProgress != null)
                    {
                        // Progress goes out for every file, skipped ones included, so both
                        // counters reach their totals. The third file of ten, after 40 files in
                        // earlier folders, reports 3 of 10 and 43 overall.
                        m_packingProgress(new ProgressInfo(++m_currentFileNumberInCurrentPack, m_totalFileCountInCurrentPack, ++m_currentFileNumberInTotalPack, m_totalFileCountInTotalPack, type));
                    }
                }

                // The index is rewritten only when something changed. Source files are deleted
                // only after WriteIndex succeeds; a failed write fails the pack and keeps them.
                if (indexTransformed == true || packedFiles.Count > 0)
                {
                    packer.SetOptimizingProgress(m_optimizingProgress);

                    bool writeIndexResult = packer.WriteIndex();
                    m_updater.PrintLog("index write result : " + writeIndexResult);
                    if (writeIndexResult == false)
                    {
                        throw new Exception(string.Format("index write failed : {0}", type));
                    }

                    DeleteAllFiles(packedFiles);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a throw from the library's error handler, is recorded and
                // becomes false, which the callers report as HALT.
                m_updater.AddExceptionalStatus(ExceptionCode.FAIL_TO_PACK, e.Message);
                m_updater.PrintLog(e.Message);

                return false;
            }

            return true;
        }

        private void DeleteAllFiles(HashSet<string> files)
        {
            // pack 한 파일들 제거
            foreach (string filename in files)
            {
                try
                {
                    FileInfo info = new FileInfo(filename);
                    info.Delete();
                }
                catch (Exception e)
                {
                    // A failed delete is recorded, and the loop goes on with the remaining files.
                    m_updater.AddExceptionalStatus(ExceptionCode.FAIL_TO_DELETE_FILE, e.Message);
                }
            }
        }
    }

    //+--------------------------------------------------------------------------------+
    //| Split Packing Library                                                          |
    //+--------------------------------------------------------------------------------+
    public class SplitedPackingLibrary : IPackingLibrary
    {
        private int m_splitCount;
        /// <summary>
        /// Indexes 0 to splitCount - 1 hold the numbered packs. The unsplit pack, when used, sits
        /// at index splitCount. m_isTransformed runs parallel, one flag per pack.
        /// </summary>
        private ArrayList m_packingLibraries = new ArrayList();
        private ArrayList m_isTransformed = new ArrayList();

        public SplitedPackingLibrary(string workingPath, string fileName, int splitCount, bool useNonSplitedPack)
        {
            m_splitCount = splitCount;

            for (int i = 0; i < splitCount; ++i)
            {
                // The suffix has two digits: sprite00 to sprite15 for a split count of 16.
                m_packingLibraries.Add(new PackingLibrary(workingPath, fileName + string.Format("{0:D2}", i)));
                m_isTransformed.Add(false);
            }

            if (useNonSplitedPack)
            {
                m_packingLibraries.Add(new PackingLibrary(workingPath, fileName));
                m_isTransformed.Add(false);
            }
        }

        public bool CheckAndTransformIndex()
        {
            bool returnValue = false;
            for (int i = 0; i < m_packingLibraries.Count; ++i)
            {
                m_isTransformed[i] = (m_packingLibraries[i] as PackingLibrary).CheckAndTransformIndex();
                // True when any pack's index was transformed.
                returnValue |= (bool)m_isTransformed[i];
            }

            return returnValue;
        }

        public bool AddElement(string filePath)
        {
            // Adds go only to the hashed numbered pack, never to the unsplit one.
            int libraryIndex = GetHashIndex(GetFileNameFromPath(filePath));
            return (m_packingLibraries[libraryIndex] as PackingLibrary).AddElement(filePath);
        }

        public bool RemoveElement(string fileName)
        {
            int libraryIndex = GetHashIndex(fileName);
            bool result = (m_packingLibraries[libraryIndex] as PackingLibrary).RemoveElement(fileName);

            if (IsUsedNonSplitPack())
            {
                // Removal also goes to the unsplit pack. The result is true when either pack
                // reports success.
                result |= (m_packingLibraries[m_splitCount] as PackingLibrary).RemoveElement(fileName);
            }

            return result;
        }

        public bool WriteIndex()
        {
            bool result = true;
            foreach (PackingLibrary library in m_packingLibraries)
            {
                // &= does not short-circuit, so every pack writes its index even after one fails.
                // The result is false if any write failed.
                result &= library.WriteIndex();
            }
            return result;
        }

        public void FinalizeCommander()
        {
            foreach (PackingLibrary library in m_packingLibraries)
            {
                library.FinalizeCommander();
            }
        }

        public void SetOptimizingProgress(L1UpdateProvider.StatusProgress progress)
        {
            // A null progress is ignored rather than handed to the packs.
            if (progress == null)
            {
                return;
            }

            foreach (PackingLibrary library in m_packingLibraries)
            {
                library.SetOptimizingProgress(progress);
            }
        }

        public void SetExceptionInfo(PackingModule.InternalException info)
        {
            if (info == null)
            {
                return;
            }

            foreach (PackingLibrary library in m_packingLibraries)
            {
                library.SetExceptionInfo(info);
            }
        }

        private bool IsUsedNonSplitPack()
        {
            return m_packingLibraries.Count > m_splitCount;
        }

        private string GetFileNameFromPath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        private int GetHashIndex(string name)
        {
            int result = 0;

            foreach (char character in name)
            {
                result += character;
            }
            
            // Adds the UTF-16 code of each character and takes the remainder. "ab" gives 97 + 98 =
            // 195, and 195 % 16 = 3, so it goes to pack 03. A name always maps to the same pack,
            // which lets RemoveElement reach what AddElement placed.
            return result % m_splitCount;
        }
    }
}
