/*
 * Wraps a WPF DataObject from a drop and answers two format names itself, passing every other
 * name, including "FileGroupDescriptorW", to the wrapped object unchanged. The file names are
 * parsed from the descriptor bytes. The contents are fetched one file at a time by index through
 * the COM interface. Each returned medium is read by its type (global memory, stream or storage),
 * and a storage is copied into an in-memory compound file so the caller always gets plain bytes.
 * GetFileContents takes its count from GetFileNames, which keeps the two arrays aligned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace RenlaVio.Win
{
    /// <summary>
    /// Reads what Outlook puts on a drag and drop of mails or attachments: "FileGroupDescriptor"
    /// gives the file names (string[]), "FileContents" the files themselves (MemoryStream[]), both
    /// in the same order. A dragged mail comes as a storage and is returned as the bytes of a .msg
    /// file. Any other format is read from the data object as it is.
    /// </summary>
    public class OutlookDataObject
    {
        /// <summary>
        /// The byte count that comes before the name field in each FILEDESCRIPTOR.
        /// </summary>
        private const int FileDescriptorHeaderSize = 72;
        /// <summary>
        /// The name field's length in characters: 260 bytes in the ANSI form and 520 in the wide
        /// form.
        /// </summary>
        private const int MaxPath = 260;
        /// <summary>
        /// These STGM flags create the in-memory compound file for read and write with exclusive
        /// access. STATFLAG_NONAME makes Stat skip the name string.
        /// </summary>
        private const uint STGM_READWRITE = 0x00000002;
        private const uint STGM_SHARE_EXCLUSIVE = 0x00000010;
        private const uint STGM_CREATE = 0x00001000;
        private const int STATFLAG_NONAME = 1;

        /// <summary>
        /// Both the WPF calls and the COM IDataObject cast go through this one object.
        /// </summary>
        private readonly System.Windows.DataObject data;

        public OutlookDataObject(System.Windows.DataObject data)
        {
            this.data = data;
        }

        public object GetData(string format)
        {
            switch (format)
            {
                case "FileGroupDescriptor":
                    return GetFileNames();
                case "FileContents":
                    return GetFileContents();
                default:
                    return data.GetData(format);
            }
        }

        /// <summary>
        /// The names from FILEGROUPDESCRIPTORW when present, otherwise from the ANSI
        /// FILEGROUPDESCRIPTOR: a count, then one descriptor a file whose name field follows 72
        /// bytes of flags, sizes and times.
        /// </summary>
        private string[] GetFileNames()
        {
            // The wide form is preferred when present, and the character size and encoding below
            // follow that choice.
            bool unicode = data.GetDataPresent("FileGroupDescriptorW");
            var stream = data.GetData(unicode ? "FileGroupDescriptorW" : "FileGroupDescriptor") as MemoryStream;
            // A missing descriptor, or one not delivered as a MemoryStream, gives no names.
            // GetFileContents then asks for no files.
            if (stream == null)
            {
                return new string[0];
            }

            byte[] bytes = stream.ToArray();
            // The first four bytes hold the number of descriptors that follow.
            int count = BitConverter.ToInt32(bytes, 0);
            int charSize = unicode ? 2 : 1;
            // The wide form gives 72 + 260*2 = 592 bytes per descriptor, and the ANSI form 72 +
            // 260 = 332.
            int descriptorSize = FileDescriptorHeaderSize + MaxPath * charSize;
            Encoding encoding = unicode ? Encoding.Unicode : Encoding.Default;
            var names = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Skips the 4-byte count, the earlier descriptors and this one's header. For
                // example, the second wide name starts at 4 + 592 + 72 = 668.
                int nameStart = 4 + i * descriptorSize + FileDescriptorHeaderSize;
                string name = encoding.GetString(bytes, nameStart, MaxPath * charSize);
                // The name field has a fixed width and is padded, so the name ends at the first
                // null. With no null, the whole field is kept.
                int end = name.IndexOf('\0');
                names[i] = end >= 0 ? name.Substring(0, end) : name;
            }

            return names;
        }

        /// <summary>
        /// One stream a file named in the group descriptor. Each file is asked for by its index
        /// through the COM data object, since the WPF data object only hands out the first.
        /// </summary>
        private MemoryStream[] GetFileContents()
        {
            // This cast works because System.Windows.DataObject implements the COM IDataObject.
            // That interface lets lindex pick a file.
            var comData = (ComTypes.IDataObject)data;
            // The descriptor is parsed again only for the count, so contents[i] belongs to
            // names[i].
            int count = GetFileNames().Length;
            var contents = new MemoryStream[count];
            for (int i = 0; i < count; i++)
            {
                // lindex selects the i-th file. tymed offers all three media that ReadMedium
                // understands, and the source chooses which one it returns.
                var format = new ComTypes.FORMATETC
                {
                    cfFormat = (short)System.Windows.DataFormats.GetDataFormat("FileContents").Id,
                    dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
                    lindex = i,
                    ptd = IntPtr.Zero,
                    tymed = ComTypes.TYMED.TYMED_ISTREAM | ComTypes.TYMED.TYMED_ISTORAGE | ComTypes.TYMED.TYMED_HGLOBAL
                };
                // A failing HRESULT surfaces as an exception, which ends the whole call without a
                // partial array.
                comData.GetData(ref format, out ComTypes.STGMEDIUM medium);
                try
                {
                    contents[i] = new MemoryStream(ReadMedium(medium));
                }
                finally
                {
                    // Frees what the medium holds, whether memory or an interface reference, even
                    // when reading threw.
                    ReleaseStgMedium(ref medium);
                }
            }

            return contents;
        }

        private static byte[] ReadMedium(ComTypes.STGMEDIUM medium)
        {
            // Switches on the medium the source actually returned. Any other kind yields an empty
            // file rather than an error.
            switch (medium.tymed)
            {
                case ComTypes.TYMED.TYMED_HGLOBAL:
                    return ReadGlobal(medium.unionmember);
                case ComTypes.TYMED.TYMED_ISTREAM:
                    // unionmember is an interface pointer here. GetObjectForIUnknown wraps it, and
                    // ReadStream releases that wrapper.
                    return ReadStream((ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember));
                case ComTypes.TYMED.TYMED_ISTORAGE:
                    return ReadStorage((IStorage)Marshal.GetObjectForIUnknown(medium.unionmember));
                default:
                    return new byte[0];
            }
        }

        private static byte[] ReadGlobal(IntPtr handle)
        {
            // The copy length is the size of the whole block as GlobalSize reports it.
            int size = (int)GlobalSize(handle);
            // The unlock in finally runs even if the copy throws.
            IntPtr pointer = GlobalLock(handle);
            try
            {
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }

        private static byte[] ReadStream(ComTypes.IStream stream)
        {
            try
            {
                // cbSize, the stream's length, sizes the buffer.
                stream.Stat(out ComTypes.STATSTG stat, STATFLAG_NONAME);
                var bytes = new byte[stat.cbSize];
                // One Read from the current position fills the buffer. The count read is not
                // collected because pcbRead is null.
                stream.Read(bytes, bytes.Length, IntPtr.Zero);
                return bytes;
            }
            finally
            {
                Marshal.ReleaseComObject(stream);
            }
        }

        /// <summary>
        /// Copies the storage into a compound file kept in memory and returns that file's bytes.
        /// </summary>
        private static byte[] ReadStorage(IStorage source)
        {
            ILockBytes lockBytes = null;
            IStorage copy = null;
            try
            {
                // A zero handle with delete-on-release set lets the lock-bytes object allocate its
                // own memory and free it when released below.
                Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes));
                Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lockBytes, STGM_CREATE | STGM_READWRITE | STGM_SHARE_EXCLUSIVE, 0, out copy));
                // Zero exclusions and null pointers copy every stream and substorage of the
                // source.
                source.CopyTo(0, IntPtr.Zero, IntPtr.Zero, copy);
                // Commit writes the copy into the lock bytes, and Flush pushes the data out,
                // before the size is read.
                copy.Commit(0);
                lockBytes.Flush();
                lockBytes.Stat(out ComTypes.STATSTG stat, STATFLAG_NONAME);
                var bytes = new byte[stat.cbSize];
                // Reads the whole compound file from offset 0. The byte count read is discarded.
                lockBytes.ReadAt(0, bytes, bytes.Length, out _);
                return bytes;
            }
            finally
            {
                // Released in reverse order of creation. The source is released here too, so the
                // caller's wrapper is unusable after this call.
                if (copy != null) Marshal.ReleaseComObject(copy);
                if (lockBytes != null) Marshal.ReleaseComObject(lockBytes);
                Marshal.ReleaseComObject(source);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM pmedium);

        [DllImport("ole32.dll")]
        private static extern int CreateILockBytesOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out ILockBytes ppLkbyt);

        [DllImport("ole32.dll")]
        private static extern int StgCreateDocfileOnILockBytes(ILockBytes plkbyt, uint grfMode, uint reserved, out IStorage ppstgOpen);

        /// <summary>
        /// The first methods of the COM IStorage interface, in their order, up to Commit.
        /// </summary>
        [ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStorage
        {
            /// <summary>
            /// Only CopyTo and Commit are called. The earlier members keep the slots in interface
            /// order.
            /// </summary>
            void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out ComTypes.IStream ppstm);
            void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2, out ComTypes.IStream ppstm);
            void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStorage ppstg);
            void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);
            void CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
            void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);
            void Commit(uint grfCommitFlags);
        }

        /// <summary>
        /// Declared in interface order. Only ReadAt, Flush and Stat are called, on the object that
        /// CreateILockBytesOnHGlobal returns.
        /// </summary>
        [ComImport, Guid("0000000A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ILockBytes
        {
            void ReadAt(long ulOffset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb, out int pcbRead);
            void WriteAt(long ulOffset, IntPtr pv, int cb, out int pcbWritten);
            void Flush();
            void SetSize(long cb);
            void LockRegion(long libOffset, long cb, int dwLockType);
            void UnlockRegion(long libOffset, long cb, int dwLockType);
            void Stat(out ComTypes.STATSTG pstatstg, int grfStatFlag);
        }
    }
}
