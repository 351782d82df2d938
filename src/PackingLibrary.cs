/*
 * Wraps a native packing wrapper around one archive. The constructor sets append mode and then
 * opens the working path and archive name. After that, callers convert the index, add or remove
 * entries and call WriteIndex, which optimizes the pack before writing. Each string goes to the
 * native side as an ANSI copy in unmanaged memory. Progress and error callbacks from the native
 * side are adapted to the caller's delegates, and the native delegates are held in fields for as
 * long as this object lives.
 */
using System;
using System.Runtime.InteropServices;
using PackingLibrary;

namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Packing.dll API 인턴페이스를 정리한 클래스
    /// </summary>
    public class PackingLibrary : IPackingLibrary
    {
        public enum IndexType
        {
            NONE = 0,
            ORIGINAL = 1,
            NEW = 2,
            EXTENDED = 3
        }

        PackingWrapper m_packingWrapper = new PackingWrapper();
        string m_fileName = null;
        global::PackingLibrary.PackingWrapper.ProgressExecutor m_progressExecutor;
        private L1UpdateProvider.StatusProgress m_statusProgress;
        private PackingModule.InternalException m_exceptionInfo;
        private global::PackingLibrary.PackingWrapper.ExceptionInfo m_nativeExceptionInfo;
        public unsafe PackingLibrary(string workingPath, string fileName)
        {
            m_fileName = fileName;

            m_packingWrapper.SetReadType(global::PackingLibrary.ReadTypeInDll.APPEND);

            m_packingWrapper.InitializeManager(
                (void*)Marshal.StringToHGlobalAnsi(workingPath),
                (void*)Marshal.StringToHGlobalAnsi(fileName)
            );
        }

        /// <summary>
        /// Casts the native index value straight to IndexType, so a value outside 0 to 3 gives an
        /// unnamed enum value.
        /// </summary>
        public PackingLibrary.IndexType GetIndexType()
        {
            return (PackingLibrary.IndexType)m_packingWrapper.GetIndexType();
        }

        /// <summary>
        /// 인덱스를 체크하고 인덱스가 확장형이 아닐 경우 확장형으로 변환한다. 
        /// </summary>
        public bool CheckAndTransformIndex()
        {
            // The check short-circuits, so an index that is already EXTENDED returns false without
            // calling the transform. A false result therefore means either that the index was
            // already extended or that the conversion failed.
            return PackingLibrary.IndexType.EXTENDED != GetIndexType() && m_packingWrapper.TransformExtendedIndexType();
        }

        public unsafe bool AddElement(string filePath)
        {
            // The path is passed as an ANSI copy in unmanaged memory, so characters outside the
            // system code page do not survive. The copy is freed after the call.
            IntPtr path = Marshal.StringToHGlobalAnsi(filePath);
            bool result = m_packingWrapper.AddElement((void*)path, true);
            Marshal.FreeHGlobal(path);
            return result;
        }

        /// <summary>
        /// Follows the same pattern as AddElement: it makes an ANSI copy of the name, makes the
        /// native call, and frees the copy before returning.
        /// </summary>
        public unsafe bool RemoveElement(string fileName)
        {
            IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
            bool result = m_packingWrapper.RemoveFile((void*)name);
            Marshal.FreeHGlobal(name);
            return result;
        }

        public bool WriteIndex()
        {
            // OptimizePack runs first, and if it returns false, WriteIndex is never called and the
            // result is false.
            return m_packingWrapper.OptimizePack() && m_packingWrapper.WriteIndex();
        }

        public void FinalizeCommander()
        {
            m_packingWrapper.FinalizeCommander();
        }

        /// <summary>
        /// Passing null clears m_statusProgress, so ProgressAdapter stops reporting, but any
        /// executor registered earlier stays set on the native wrapper.
        /// </summary>
        public void SetOptimizingProgress(L1UpdateProvider.StatusProgress progress)
        {
            m_statusProgress = progress;

            if (null != progress)
            {
                m_progressExecutor = new global::PackingLibrary.PackingWrapper.ProgressExecutor(ProgressAdapter);

                m_packingWrapper.SetProgressExecutor(m_progressExecutor);
            }
        }

        private void ProgressAdapter(int current, int total)
        {
            // Forwards current and total, fills the other two ProgressInfo values with -1 and 0,
            // and labels the report with the archive name given at construction.
            m_statusProgress?.Invoke(new ProgressInfo(current, total, -1, 0, m_fileName));
        }

        /// <summary>
        /// Follows the same pattern as SetOptimizingProgress: null clears the managed handler, and
        /// ExceptionInfo then forwards nothing.
        /// </summary>
        public void SetExceptionInfo(PackingModule.InternalException info)
        {
            m_exceptionInfo = info;

            if (null != info)
            {
                m_nativeExceptionInfo = new global::PackingLibrary.PackingWrapper.ExceptionInfo(ExceptionInfo);
                m_packingWrapper.SetExceptionProcessor(m_nativeExceptionInfo);
            }
        }

        private void ExceptionInfo(string info)
        {
            m_exceptionInfo?.Invoke(info);
        }

        /// <summary>
        /// This method is static and needs no opened manager. Both ANSI copies are freed after the
        /// native call, and its result is returned unchanged.
        /// </summary>
        public static unsafe bool DecompressByGzipToFile(string destPath, string sourcePath)
        {
            sbyte* destPtr = (sbyte*)Marshal.StringToHGlobalAnsi(destPath).ToPointer();
            sbyte* sourcePtr = (sbyte*)Marshal.StringToHGlobalAnsi(sourcePath).ToPointer();

            bool result = global::PackingLibrary.PackingWrapper.DecompressByGzipToFile(destPtr, sourcePtr);
            Marshal.FreeHGlobal((IntPtr)destPtr);
            Marshal.FreeHGlobal((IntPtr)sourcePtr);
            return result;
        }

        /// <summary>
        /// Works the same way as the gzip version but calls the Brotli decompressor.
        /// </summary>
        public static unsafe bool DecompressByBrotliToFile(string destPath, string sourcePath)
        {
            sbyte* destPtr = (sbyte*)Marshal.StringToHGlobalAnsi(destPath).ToPointer();
            sbyte* sourcePtr = (sbyte*)Marshal.StringToHGlobalAnsi(sourcePath).ToPointer();        

            bool result = global::PackingLibrary.PackingWrapper.DecompressByBrotliToFile(destPtr, sourcePtr);
            Marshal.FreeHGlobal((IntPtr)destPtr);
            Marshal.FreeHGlobal((IntPtr)sourcePtr);
            return result;
        }
    }
}
