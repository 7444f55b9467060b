using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MftService;

/// <summary>
/// The Windows calls the service makes: trimming the working set, finding the fixed NTFS volumes,
/// reading a volume's MFT records and USN journal, and reading a file's size and last-write time
/// by its file reference number. The MFT and journal buffers are handed over as Windows fills
/// them: the next reference number or USN, then USN_RECORD_V2 entries.
/// </summary>
internal static class NativeMethods
{
    private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
    private const uint FSCTL_ENUM_USN_DATA = 0x000900B3;
    private const uint FSCTL_READ_USN_JOURNAL = 0x000900BB;
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint FILE_SHARE_READ_WRITE = 0x1 | 0x2;
    private const uint FILE_SHARE_READ_WRITE_DELETE = 0x1 | 0x2 | 0x4;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const int FileBasicInfo = 0;
    private const int FileStandardInfo = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct USN_JOURNAL_DATA
    {
        public ulong UsnJournalID;
        public long FirstUsn;
        public long NextUsn;
        public long LowestValidUsn;
        public long MaxUsn;
        public ulong MaximumSize;
        public ulong AllocationDelta;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_ENUM_DATA
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn;
        public long HighUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct READ_USN_JOURNAL_DATA
    {
        public long StartUsn;
        public uint ReasonMask;
        public uint ReturnOnlyOnClose;
        public ulong Timeout;
        public ulong BytesToWaitFor;
        public ulong UsnJournalID;
    }

    /// <summary>
    /// The native descriptor is 24 bytes: its id is a union of a 64-bit file id and a 16-byte
    /// object id.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FILE_ID_DESCRIPTOR
    {
        [FieldOffset(0)] public uint dwSize;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public ulong FileId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_BASIC_INFO
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_STANDARD_INFO
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        [MarshalAs(UnmanagedType.U1)] public bool DeletePending;
        [MarshalAs(UnmanagedType.U1)] public bool Directory;
    }

    [DllImport("psapi.dll")]
    public static extern bool EmptyWorkingSet(IntPtr hProcess);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, out USN_JOURNAL_DATA lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref MFT_ENUM_DATA lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref READ_USN_JOURNAL_DATA lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle hVolumeHint, ref FILE_ID_DESCRIPTOR lpFileId, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwFlagsAndAttributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int FileInformationClass, out FILE_BASIC_INFO lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int FileInformationClass, out FILE_STANDARD_INFO lpFileInformation, int dwBufferSize);

    /// <summary>
    /// The drive letters of the fixed volumes that are ready and formatted NTFS.
    /// </summary>
    public static List<char> GetNtfsDrives()
    {
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            .Select(d => char.ToUpperInvariant(d.Name[0]))
            .ToList();
    }

    /// <summary>
    /// Opens the volume itself (\\.\C:); the handle is invalid when it can't be opened, such as
    /// without administrator rights.
    /// </summary>
    public static SafeFileHandle OpenVolume(char drive)
    {
        return CreateFile($@"\\.\{drive}:", GENERIC_READ, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
    }

    public static bool QueryUsnJournal(SafeFileHandle volume, out ulong journalId, out long firstUsn, out long nextUsn)
    {
        bool ok = DeviceIoControl(volume, FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, out USN_JOURNAL_DATA data, Marshal.SizeOf<USN_JOURNAL_DATA>(), out _, IntPtr.Zero);
        journalId = data.UsnJournalID;
        firstUsn = data.FirstUsn;
        nextUsn = data.NextUsn;
        return ok;
    }

    /// <summary>
    /// Fills the buffer with the MFT's records from startFrn on; false past the last record.
    /// </summary>
    public static bool EnumUsnData(SafeFileHandle volume, ulong startFrn, byte[] buffer, out int bytesReturned)
    {
        var input = new MFT_ENUM_DATA { StartFileReferenceNumber = startFrn, LowUsn = 0, HighUsn = long.MaxValue };
        return DeviceIoControl(volume, FSCTL_ENUM_USN_DATA, ref input, Marshal.SizeOf<MFT_ENUM_DATA>(), buffer, buffer.Length, out bytesReturned, IntPtr.Zero);
    }

    /// <summary>
    /// Fills the buffer with the journal's records from startUsn on without waiting for new ones;
    /// false when the journal id no longer matches or the entries have been overwritten.
    /// </summary>
    public static bool ReadUsnJournal(SafeFileHandle volume, ulong journalId, long startUsn, byte[] buffer, out int bytesReturned)
    {
        var input = new READ_USN_JOURNAL_DATA { StartUsn = startUsn, ReasonMask = 0xFFFFFFFF, UsnJournalID = journalId };
        return DeviceIoControl(volume, FSCTL_READ_USN_JOURNAL, ref input, Marshal.SizeOf<READ_USN_JOURNAL_DATA>(), buffer, buffer.Length, out bytesReturned, IntPtr.Zero);
    }

    /// <summary>
    /// Reads a file's size and last-write time (UTC ticks) by its file reference number; a folder
    /// reports size 0.
    /// </summary>
    public static bool GetFileInfoById(SafeFileHandle volume, ulong frn, out long sizeBytes, out long lastWriteTimeUtcTicks)
    {
        sizeBytes = 0;
        lastWriteTimeUtcTicks = 0;
        var id = new FILE_ID_DESCRIPTOR { dwSize = (uint)Marshal.SizeOf<FILE_ID_DESCRIPTOR>(), Type = 0, FileId = frn };
        using SafeFileHandle file = OpenFileById(volume, ref id, FILE_READ_ATTRIBUTES, FILE_SHARE_READ_WRITE_DELETE, IntPtr.Zero, FILE_FLAG_BACKUP_SEMANTICS);
        if (file.IsInvalid
            || !GetFileInformationByHandleEx(file, FileBasicInfo, out FILE_BASIC_INFO basic, Marshal.SizeOf<FILE_BASIC_INFO>())
            || !GetFileInformationByHandleEx(file, FileStandardInfo, out FILE_STANDARD_INFO standard, Marshal.SizeOf<FILE_STANDARD_INFO>()))
        {
            return false;
        }

        sizeBytes = standard.Directory ? 0 : standard.EndOfFile;
        lastWriteTimeUtcTicks = basic.LastWriteTime > 0 ? DateTime.FromFileTimeUtc(basic.LastWriteTime).Ticks : 0;
        return true;
    }
}
