// Stand-in for the native packing library (namespace PackingLibrary) that src/PackingLibrary.cs
// calls. A small working replacement written from those calls: a pack named <name> in a folder is
// the index <folder><name>.idx and the data <folder><name>.pak, in this stand-in's own plain
// format. Index: type (int), entry count (int), then per entry name (string), offset (long) and
// length (int), as BinaryWriter writes them. It also unpacks gzip and brotli files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BrotliSharpLib;

namespace PackingLibrary
{
    public enum ReadTypeInDll
    {
        // The only read type this stand-in knows: new data goes to the end of the existing .pak.
        APPEND = 0,
    }

    public unsafe class PackingWrapper
    {
        public delegate void ProgressExecutor(int current, int total);
        public delegate void ExceptionInfo(string message);

        // Index types as PackingLibrary.IndexType numbers them; 0 means there is no index.
        private const int ORIGINAL_INDEX = 1;
        private const int EXTENDED_INDEX = 3;

        private class Entry
        {
            public long Offset;
            public int Length;
        }

        private string m_indexPath;
        private string m_packPath;
        private int m_indexType = 0;
        private Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();
        private ReadTypeInDll m_readType = ReadTypeInDll.APPEND;
        private ProgressExecutor m_progressExecutor;
        private ExceptionInfo m_exceptionProcessor;
        // An error raised before an exception processor is set waits here for it.
        private string m_pendingError;

        public void SetReadType(ReadTypeInDll readType)
        {
            m_readType = readType;
        }

        public void InitializeManager(void* workingPath, void* fileName)
        {
            string path = ToManagedString(workingPath) + ToManagedString(fileName);
            m_indexPath = path + ".idx";
            m_packPath = path + ".pak";
            m_indexType = 0;
            m_entries.Clear();

            if (File.Exists(m_indexPath))
            {
                try
                {
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(m_indexPath)))
                    {
                        int indexType = reader.ReadInt32();
                        if (indexType < ORIGINAL_INDEX || indexType > EXTENDED_INDEX)
                        {
                            throw new InvalidDataException("unknown index type " + indexType);
                        }
                        for (int count = reader.ReadInt32(); count > 0; --count)
                        {
                            string name = reader.ReadString();
                            m_entries[name] = new Entry { Offset = reader.ReadInt64(), Length = reader.ReadInt32() };
                        }
                        m_indexType = indexType;
                    }
                }
                catch (Exception e)
                {
                    m_entries.Clear();
                    Report(string.Format("can't read index {0} : {1}", m_indexPath, e.Message));
                }
            }
        }

        public int GetIndexType()
        {
            return m_indexType;
        }

        public bool TransformExtendedIndexType()
        {
            m_indexType = EXTENDED_INDEX;
            return true;
        }

        /// <summary>
        /// The caller always passes true for isOverwrite: an entry of the same name is replaced.
        /// </summary>
        public bool AddElement(void* filePath, bool isOverwrite)
        {
            string path = ToManagedString(filePath);
            string name = Path.GetFileName(path);
            try
            {
                byte[] data = File.ReadAllBytes(path);
                using (FileStream pack = new FileStream(m_packPath, FileMode.Append, FileAccess.Write))
                {
                    long offset = pack.Position;
                    pack.Write(data, 0, data.Length);
                    m_entries[name] = new Entry { Offset = offset, Length = data.Length };
                }
            }
            catch (Exception e)
            {
                return Report(string.Format("can't add {0} : {1}", path, e.Message));
            }
            return true;
        }

        public bool RemoveFile(void* fileName)
        {
            return m_entries.Remove(ToManagedString(fileName));
        }

        /// <summary>
        /// Rewrites the .pak with the live entries only, reporting each one to the progress executor.
        /// </summary>
        public bool OptimizePack()
        {
            try
            {
                byte[] pack = File.Exists(m_packPath) ? File.ReadAllBytes(m_packPath) : new byte[0];
                using (FileStream target = File.Create(m_packPath))
                {
                    int current = 0;
                    foreach (Entry entry in m_entries.Values)
                    {
                        long offset = target.Position;
                        target.Write(pack, (int)entry.Offset, entry.Length);
                        entry.Offset = offset;
                        m_progressExecutor?.Invoke(++current, m_entries.Count);
                    }
                }
            }
            catch (Exception e)
            {
                return Report(string.Format("can't optimize {0} : {1}", m_packPath, e.Message));
            }
            return true;
        }

        public bool WriteIndex()
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(m_indexPath)))
                {
                    writer.Write(m_indexType);
                    writer.Write(m_entries.Count);
                    foreach (KeyValuePair<string, Entry> entry in m_entries)
                    {
                        writer.Write(entry.Key);
                        writer.Write(entry.Value.Offset);
                        writer.Write(entry.Value.Length);
                    }
                }
            }
            catch (Exception e)
            {
                return Report(string.Format("can't write index {0} : {1}", m_indexPath, e.Message));
            }
            return true;
        }

        /// <summary>
        /// Files are opened only for each call, so only the loaded index is let go here.
        /// </summary>
        public void FinalizeCommander()
        {
            m_entries.Clear();
            m_indexType = 0;
        }

        public void SetProgressExecutor(ProgressExecutor executor)
        {
            m_progressExecutor = executor;
        }

        public void SetExceptionProcessor(ExceptionInfo processor)
        {
            m_exceptionProcessor = processor;
            if (null != m_pendingError)
            {
                Report(m_pendingError);
            }
        }

        public static bool DecompressByGzipToFile(sbyte* destPath, sbyte* sourcePath)
        {
            return Decompress(destPath, sourcePath, source => new GZipStream(source, CompressionMode.Decompress));
        }

        public static bool DecompressByBrotliToFile(sbyte* destPath, sbyte* sourcePath)
        {
            return Decompress(destPath, sourcePath, source => new BrotliStream(source, CompressionMode.Decompress));
        }

        private static bool Decompress(sbyte* destPath, sbyte* sourcePath, Func<Stream, Stream> open)
        {
            try
            {
                using (Stream source = open(File.OpenRead(ToManagedString(sourcePath))))
                using (FileStream dest = File.Create(ToManagedString(destPath)))
                {
                    source.CopyTo(dest);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private bool Report(string message)
        {
            m_pendingError = message;
            if (null != m_exceptionProcessor)
            {
                m_pendingError = null;
                m_exceptionProcessor(message);
            }
            return false;
        }

        private static string ToManagedString(void* text)
        {
            return Marshal.PtrToStringAnsi((IntPtr)text);
        }
    }
}
