// Stand-in for the Windows volume: compiled in place of 002_MftService/src/NativeMethods.cs when
// the build's OS is not Windows. It serves folders as NTFS volumes; the setting
// MFTSERVICE_VOLUMES="C=/some/folder;D=/other/folder" says which drive letter is which folder.
// A file's reference number is its inode number (Linux), and the root folder's inode is the parent
// of its children. The journal is what changed in the folder since the stand-in last looked, which
// it does at each journal query, with rising USNs. Buffers are filled in the layout Windows uses
// (the next reference number or USN, then USN_RECORD_V2 entries), so the engine parses one code.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MftService;

internal static class NativeMethods
{
    private const uint USN_REASON_DATA_OVERWRITE = 0x1;
    private const uint USN_REASON_DATA_EXTEND = 0x2;
    private const uint USN_REASON_DATA_TRUNCATION = 0x4;
    private const uint USN_REASON_FILE_CREATE = 0x100;
    private const uint USN_REASON_FILE_DELETE = 0x200;
    private const uint USN_REASON_RENAME_OLD_NAME = 0x1000;
    private const uint USN_REASON_RENAME_NEW_NAME = 0x2000;
    private const uint USN_REASON_CLOSE = 0x80000000;
    private const uint DirectoryAttribute = 0x10;
    private const int UsnRecordHeaderLength = 60;

    private sealed record Entry(ulong ParentFrn, string Name, uint Attributes, long SizeBytes, long LastWriteFileTime, string Path);

    private sealed record JournalRecord(ulong Frn, uint Reason, Entry Entry);

    /// <summary>
    /// What the stand-in last saw of one folder, and its journal; a record's USN is its index.
    /// </summary>
    private sealed class Volume
    {
        public string Folder = "";
        public ulong JournalId;
        public Dictionary<ulong, Entry> Entries = new();
        public List<JournalRecord> Journal = new();
    }

    private static readonly Dictionary<char, Volume> Volumes = new();

    [DllImport("libc", SetLastError = true)]
    private static extern int lstat(string path, byte[] statBuffer);

    /// <summary>
    /// Does nothing: there is no working set to trim here.
    /// </summary>
    public static bool EmptyWorkingSet(IntPtr hProcess) => true;

    public static List<char> GetNtfsDrives() => ReadVolumeSetting().Keys.ToList();

    /// <summary>
    /// No OS handle stands behind a volume: the handle's value is the drive letter and it owns
    /// nothing to close. A drive that isn't set gets an invalid handle.
    /// </summary>
    public static SafeFileHandle OpenVolume(char drive)
    {
        return new SafeFileHandle(ReadVolumeSetting().ContainsKey(drive) ? drive : -1, ownsHandle: false);
    }

    public static bool QueryUsnJournal(SafeFileHandle volume, out ulong journalId, out long firstUsn, out long nextUsn)
    {
        lock (Volumes)
        {
            Volume? vol = Look((char)volume.DangerousGetHandle());
            journalId = vol?.JournalId ?? 0;
            firstUsn = 0;
            nextUsn = vol?.Journal.Count ?? 0;
            return vol != null;
        }
    }

    public static bool EnumUsnData(SafeFileHandle volume, ulong startFrn, byte[] buffer, out int bytesReturned)
    {
        lock (Volumes)
        {
            bytesReturned = 0;
            if (!Volumes.TryGetValue((char)volume.DangerousGetHandle(), out Volume? vol)) return false;
            int offset = 8;
            ulong next = startFrn;
            foreach (var (frn, entry) in vol.Entries.Where(e => e.Key >= startFrn).OrderBy(e => e.Key))
            {
                int written = WriteRecord(buffer, offset, frn, 0, 0, entry);
                if (written == 0) break;
                offset += written;
                next = frn + 1;
            }

            // Past the last record Windows fails the call (ERROR_HANDLE_EOF).
            if (offset == 8) return false;
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, next);
            bytesReturned = offset;
            return true;
        }
    }

    public static bool ReadUsnJournal(SafeFileHandle volume, ulong journalId, long startUsn, byte[] buffer, out int bytesReturned)
    {
        lock (Volumes)
        {
            bytesReturned = 0;
            if (!Volumes.TryGetValue((char)volume.DangerousGetHandle(), out Volume? vol) || vol.JournalId != journalId || startUsn < 0) return false;
            int offset = 8;
            long usn = startUsn;
            for (; usn < vol.Journal.Count; usn++)
            {
                JournalRecord record = vol.Journal[(int)usn];
                int written = WriteRecord(buffer, offset, record.Frn, usn, record.Reason, record.Entry);
                if (written == 0) break;
                offset += written;
            }

            BinaryPrimitives.WriteInt64LittleEndian(buffer, usn);
            bytesReturned = offset;
            return true;
        }
    }

    public static bool GetFileInfoById(SafeFileHandle volume, ulong frn, out long sizeBytes, out long lastWriteTimeUtcTicks)
    {
        sizeBytes = 0;
        lastWriteTimeUtcTicks = 0;
        string? path;
        lock (Volumes)
        {
            path = Volumes.TryGetValue((char)volume.DangerousGetHandle(), out Volume? vol) && vol.Entries.TryGetValue(frn, out Entry? entry) ? entry.Path : null;
        }

        // The path is the one seen at the last look; a file moved away since then is not found
        // until the next look, as an id that no longer names a file is not found on NTFS.
        if (path == null || Inode(path) != frn) return false;
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists) return false;
        sizeBytes = info is FileInfo file ? file.Length : 0;
        lastWriteTimeUtcTicks = info.LastWriteTimeUtc.Ticks;
        return true;
    }

    private static SortedDictionary<char, string> ReadVolumeSetting()
    {
        var folders = new SortedDictionary<char, string>();
        string setting = Environment.GetEnvironmentVariable("MFTSERVICE_VOLUMES") ?? "";
        foreach (string pair in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (pair.Length > 2 && pair[1] == '=' && char.IsAsciiLetter(pair[0]) && Directory.Exists(pair[2..]))
            {
                folders[char.ToUpperInvariant(pair[0])] = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pair[2..]));
            }
        }
        return folders;
    }

    /// <summary>
    /// Looks at the folder again and writes what changed since the last look to the journal. A
    /// folder seen for the first time is a new volume with a new, empty journal.
    /// </summary>
    private static Volume? Look(char drive)
    {
        if (!ReadVolumeSetting().TryGetValue(drive, out string? folder)) return null;
        Dictionary<ulong, Entry> now = Scan(folder);
        if (!Volumes.TryGetValue(drive, out Volume? vol) || vol.Folder != folder)
        {
            vol = new Volume { Folder = folder, JournalId = (ulong)DateTime.UtcNow.Ticks, Entries = now };
            Volumes[drive] = vol;
            return vol;
        }

        foreach (var (frn, old) in vol.Entries)
        {
            if (!now.TryGetValue(frn, out Entry? entry))
            {
                vol.Journal.Add(new JournalRecord(frn, USN_REASON_FILE_DELETE | USN_REASON_CLOSE, old));
            }
            else if (entry.ParentFrn != old.ParentFrn || entry.Name != old.Name)
            {
                vol.Journal.Add(new JournalRecord(frn, USN_REASON_RENAME_OLD_NAME, old));
                vol.Journal.Add(new JournalRecord(frn, USN_REASON_RENAME_NEW_NAME | USN_REASON_CLOSE, entry));
            }
            else if ((entry.Attributes & DirectoryAttribute) == 0 && (entry.SizeBytes != old.SizeBytes || entry.LastWriteFileTime != old.LastWriteFileTime))
            {
                uint reason = entry.SizeBytes > old.SizeBytes ? USN_REASON_DATA_EXTEND
                    : entry.SizeBytes < old.SizeBytes ? USN_REASON_DATA_TRUNCATION : USN_REASON_DATA_OVERWRITE;
                vol.Journal.Add(new JournalRecord(frn, reason | USN_REASON_CLOSE, entry));
            }
        }

        foreach (var (frn, entry) in now)
        {
            if (!vol.Entries.ContainsKey(frn)) vol.Journal.Add(new JournalRecord(frn, USN_REASON_FILE_CREATE | USN_REASON_CLOSE, entry));
        }

        vol.Entries = now;
        return vol;
    }

    private static Dictionary<ulong, Entry> Scan(string folder)
    {
        var entries = new Dictionary<ulong, Entry>();
        var folderFrns = new Dictionary<string, ulong> { [folder] = Inode(folder) };
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        // A folder is listed before what it holds, so its parent's inode is always known.
        foreach (FileSystemInfo info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
        {
            ulong frn = Inode(info.FullName);
            if (frn == 0 || !folderFrns.TryGetValue(Path.GetDirectoryName(info.FullName)!, out ulong parentFrn)) continue;
            if (info is DirectoryInfo) folderFrns[info.FullName] = frn;
            entries[frn] = new Entry(parentFrn, info.Name, (uint)info.Attributes, info is FileInfo file ? file.Length : 0, info.LastWriteTimeUtc.ToFileTimeUtc(), info.FullName);
        }
        return entries;
    }

    /// <summary>
    /// st_ino follows the 8-byte st_dev at the start of struct stat; 0 when the path is gone.
    /// </summary>
    private static ulong Inode(string path)
    {
        var stat = new byte[256];
        return lstat(path, stat) == 0 ? BinaryPrimitives.ReadUInt64LittleEndian(stat.AsSpan(8)) : 0;
    }

    /// <summary>
    /// Writes one USN_RECORD_V2, 8-byte aligned; 0 when it doesn't fit.
    /// </summary>
    private static int WriteRecord(byte[] buffer, int offset, ulong frn, long usn, uint reason, Entry entry)
    {
        int nameBytes = entry.Name.Length * 2;
        int length = (UsnRecordHeaderLength + nameBytes + 7) & ~7;
        if (offset + length > buffer.Length) return 0;
        Span<byte> record = buffer.AsSpan(offset, length);
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(record[4..], 2);
        BinaryPrimitives.WriteUInt64LittleEndian(record[8..], frn);
        BinaryPrimitives.WriteUInt64LittleEndian(record[16..], entry.ParentFrn);
        BinaryPrimitives.WriteInt64LittleEndian(record[24..], usn);
        BinaryPrimitives.WriteInt64LittleEndian(record[32..], entry.LastWriteFileTime);
        BinaryPrimitives.WriteUInt32LittleEndian(record[40..], reason);
        BinaryPrimitives.WriteUInt32LittleEndian(record[52..], entry.Attributes);
        BinaryPrimitives.WriteUInt16LittleEndian(record[56..], (ushort)nameBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(record[58..], UsnRecordHeaderLength);
        Encoding.Unicode.GetBytes(entry.Name, record[UsnRecordHeaderLength..]);
        return length;
    }
}
