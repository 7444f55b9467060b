using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace MftService;

/// <summary>
/// Holds one VolumeIndex for each NTFS volume: filled from the MFT's records, kept current from
/// the USN journal, completed with sizes and last-write times by a background repair pass, and
/// searched by name through its TrigramIndex.
/// </summary>
public sealed class MftIndexEngine
{
    private const uint USN_REASON_DATA_CHANGE = 0x1 | 0x2 | 0x4; // DATA_OVERWRITE | DATA_EXTEND | DATA_TRUNCATION
    private const uint USN_REASON_FILE_CREATE = 0x100;
    private const uint USN_REASON_FILE_DELETE = 0x200;
    private const uint USN_REASON_RENAME_OLD_NAME = 0x1000;
    private const uint USN_REASON_RENAME_NEW_NAME = 0x2000;
    private const int UsnRecordHeaderLength = 60;
    private const int BufferSize = 64 * 1024;
    private const int RepairBatchSize = 256;
    private const int RepairIdleDelayMs = 500;
    private const int DefaultSearchTimeLimitMs = 5000;

    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "mftservice.settings.json");

    private readonly Dictionary<char, VolumeIndex> _volumes = new();
    private readonly ManualResetEventSlim _repairGate = new(true);
    private volatile int _searchTimeLimitMs = DefaultSearchTimeLimitMs;

    private readonly record struct UsnRecord(ulong Frn, ulong ParentFrn, long TimeStamp, uint Reason, uint Attributes, string Name);

    public MftIndexEngine()
    {
        ReloadSettings();
        new Thread(RepairLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "MftRepair" }.Start();
    }

    /// <summary>
    /// Reads every fixed NTFS volume from its MFT.
    /// </summary>
    public void InitializeAllNtfsVolumes()
    {
        foreach (char drive in NativeMethods.GetNtfsDrives())
        {
            SyncDrive(drive, true);
        }
    }

    /// <summary>
    /// Brings one volume up to date from its USN journal, or reads it again whole when rebuild is
    /// asked, when it isn't indexed yet, or when the journal can't continue from NextUsn. False
    /// when the drive isn't an NTFS volume or can't be read.
    /// </summary>
    public bool SyncDrive(char drive, bool rebuild)
    {
        drive = char.ToUpperInvariant(drive);
        if (!NativeMethods.GetNtfsDrives().Contains(drive)) return false;

        VolumeIndex? vol;
        lock (_volumes)
        {
            if (!_volumes.TryGetValue(drive, out vol))
            {
                vol = new VolumeIndex { DriveLetter = drive, IsRescanning = true };
                _volumes[drive] = vol;
            }
        }

        lock (vol.SyncGate)
        {
            using SafeFileHandle handle = NativeMethods.OpenVolume(drive);
            bool ok = !handle.IsInvalid
                && ((!rebuild && vol.TrigramIndex != null && ReadJournal(vol, handle)) || ReadWholeVolume(vol, handle));
            if (!ok && vol.TrigramIndex == null)
            {
                // A volume that could not be read is not offered to searches.
                lock (_volumes) _volumes.Remove(drive);
            }
            return ok;
        }
    }

    /// <summary>
    /// Finds the names that contain the query. totalCount counts every match; the list holds at
    /// most limit of them, largest first when sizePriority is set.
    /// </summary>
    public List<SearchResultItem> Search(string query, string scope, string type, int limit, out int totalCount, bool caseSensitive, bool sizePriority)
    {
        var stopwatch = Stopwatch.StartNew();
        int timeLimitMs = _searchTimeLimitMs;
        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool? wantDirectory = type.ToLowerInvariant() switch { "file" => false, "folder" => true, _ => null };
        // "C:" or "C:\" is the whole volume; "C:\Users" is only what lies below that folder.
        string scopePath = scope.Replace('/', '\\').TrimEnd('\\');
        char? scopeDrive = scopePath.Length > 0 ? char.ToUpperInvariant(scopePath[0]) : null;
        string? scopeFolder = scopePath.Length > 2 ? scopePath + "\\" : null;

        var results = new List<SearchResultItem>();
        totalCount = 0;
        foreach (VolumeIndex vol in SnapshotVolumes())
        {
            if (scopeDrive != null && vol.DriveLetter != scopeDrive) continue;

            TrigramIndex? trigramIndex;
            while (vol.IsRescanning || (trigramIndex = vol.TrigramIndex) == null)
            {
                ThrowIfPastDeadline(stopwatch, timeLimitMs, true);
                Thread.Sleep(20);
            }

            // Null means a query too short for trigrams: every node is scanned, up to
            // ShortQueryLimit matches.
            int[]? candidates = trigramIndex.SearchCandidates(query, comparison, out int candidateCount);
            int[]? sizeOrder = sizePriority ? GetSizeOrder(vol, stopwatch, timeLimitMs) : null;
            int volumeMatches = 0;
            int volumeResults = 0;
            lock (vol.LockObj)
            {
                IEnumerable<int> order = sizeOrder != null
                    ? (candidates != null ? sizeOrder.Intersect(candidates.Take(candidateCount)) : sizeOrder)
                    : (candidates != null ? candidates.Take(candidateCount) : Enumerable.Range(0, vol.Nodes.Count));
                int visited = 0;
                foreach (int index in order)
                {
                    if ((visited++ & 1023) == 0) ThrowIfPastDeadline(stopwatch, timeLimitMs, false);
                    if (index >= vol.Nodes.Count) continue;
                    CompactFileNode node = vol.Nodes[index];
                    if (node.Frn == 0 || node.ParentFrn == node.Frn) continue;
                    if (wantDirectory != null && node.IsDirectory != wantDirectory) continue;
                    if (!vol.GetNameSpan(node).Contains(query, comparison)) continue;
                    string folder = GetFolder(vol, node);
                    if (scopeFolder != null && !(folder + "\\").StartsWith(scopeFolder, StringComparison.OrdinalIgnoreCase)) continue;

                    totalCount++;
                    if (volumeResults < limit)
                    {
                        string name = vol.GetNameString(node);
                        results.Add(new SearchResultItem(name, folder.Length == 2 ? folder + "\\" : folder, folder + "\\" + name, node.IsDirectory, node.LastWriteTimeUtcTicks, node.SizeBytes));
                        volumeResults++;
                    }
                    if (candidates == null && ++volumeMatches >= TrigramIndex.ShortQueryLimit) break;
                }
            }
        }

        if (sizePriority) results = results.OrderByDescending(r => r.SizeBytes).ToList();
        if (results.Count > limit) results.RemoveRange(limit, results.Count - limit);
        return results;
    }

    public object GetEngineStatus()
    {
        return new
        {
            backgroundWorkPaused = !_repairGate.IsSet,
            volumes = SnapshotVolumes().Select(vol =>
            {
                lock (vol.LockObj)
                {
                    TrigramIndex? trigramIndex = vol.TrigramIndex;
                    return new
                    {
                        drive = vol.DriveLetter.ToString(),
                        nodeCount = vol.Nodes.Count,
                        totalFileCount = vol.TotalFileCount,
                        isRescanning = vol.IsRescanning,
                        indexedNodeCount = trigramIndex?.IndexedNodeCount ?? 0,
                        uniqueTrigrams = trigramIndex?.UniqueTrigrams ?? 0,
                        deltaCount = trigramIndex?.DeltaCount ?? 0,
                        sizeIndexReady = vol.SizeIndexReady,
                        repairCursorIndex = vol.RepairCursorIndex,
                        lastSyncTimeUtc = vol.LastSyncTimeUtc
                    };
                }
            }).ToList()
        };
    }

    public void PauseBackgroundWork() => _repairGate.Reset();

    public void ResumeBackgroundWork() => _repairGate.Set();

    /// <summary>
    /// Reads the settings file beside the program; what it doesn't hold keeps its default.
    /// </summary>
    public void ReloadSettings()
    {
        int searchTimeLimitMs = DefaultSearchTimeLimitMs;
        if (File.Exists(SettingsPath))
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            if (doc.RootElement.TryGetProperty("searchTimeLimitMs", out JsonElement limit)) searchTimeLimitMs = limit.GetInt32();
        }
        _searchTimeLimitMs = searchTimeLimitMs;
    }

    private VolumeIndex[] SnapshotVolumes()
    {
        lock (_volumes) return _volumes.Values.OrderBy(v => v.DriveLetter).ToArray();
    }

    private static void ThrowIfPastDeadline(Stopwatch stopwatch, int timeLimitMs, bool preparing)
    {
        if (stopwatch.ElapsedMilliseconds >= timeLimitMs)
        {
            throw new SearchDeadlineExceededException(preparing, preparing
                ? "Search time limit exceeded while the index was being prepared."
                : "Search time limit exceeded.");
        }
    }

    /// <summary>
    /// The live nodes' indices, largest first; sorted again when sizes have changed since.
    /// </summary>
    private static int[] GetSizeOrder(VolumeIndex vol, Stopwatch stopwatch, int timeLimitMs)
    {
        if (vol.SizeIndexReady && !vol.SizeIndexDirty) return vol.SizeSortedIndices;

        int[] order;
        long[] keys;
        lock (vol.LockObj)
        {
            // Cleared before the copy, so a size that changes meanwhile marks the order dirty again.
            vol.SizeIndexDirty = false;
            order = Enumerable.Range(0, vol.Nodes.Count).Where(i => vol.Nodes[i].Frn != 0).ToArray();
            keys = order.Select(i => -vol.Nodes[i].SizeBytes).ToArray();
        }
        Array.Sort(keys, order);
        vol.SizeSortedIndices = order;
        vol.SizeIndexReady = true;
        ThrowIfPastDeadline(stopwatch, timeLimitMs, true);
        return order;
    }

    /// <summary>
    /// The node's folder as a path (C:\Users\me), built up the ParentFrn chain; a root-level node
    /// gives the bare drive (C:).
    /// </summary>
    private static string GetFolder(VolumeIndex vol, in CompactFileNode node)
    {
        var names = new List<string>();
        ulong parentFrn = node.ParentFrn;
        // The walk stops at the root, whose parent is itself, or at a parent that isn't indexed;
        // the depth cap ends a loop that a half-applied rename could leave.
        while (names.Count < 1024 && vol.FrnToIndexMap.TryGetValue(parentFrn, out int index))
        {
            CompactFileNode parent = vol.Nodes[index];
            if (parent.ParentFrn == parent.Frn) break;
            names.Add(vol.GetNameString(parent));
            parentFrn = parent.ParentFrn;
        }
        names.Add(vol.DriveLetter + ":");
        names.Reverse();
        return string.Join('\\', names);
    }

    private bool ReadWholeVolume(VolumeIndex vol, SafeFileHandle handle)
    {
        vol.IsRescanning = true;
        try
        {
            if (!NativeMethods.QueryUsnJournal(handle, out ulong journalId, out _, out long nextUsn)) return false;
            lock (vol.LockObj) vol.Clear();

            var buffer = new byte[BufferSize];
            ulong startFrn = 0;
            while (NativeMethods.EnumUsnData(handle, startFrn, buffer, out int length) && length > 8)
            {
                lock (vol.LockObj)
                {
                    foreach (UsnRecord record in ParseRecords(buffer, length)) AppendNode(vol, record);
                }
                startFrn = BinaryPrimitives.ReadUInt64LittleEndian(buffer);
            }

            vol.UsnJournalId = journalId;
            vol.NextUsn = nextUsn;
            var trigramIndex = new TrigramIndex(vol, this);
            trigramIndex.Build(vol.Nodes.Count);
            lock (vol.LockObj)
            {
                vol.TrigramIndex = trigramIndex;
                vol.TotalFileCount = vol.FrnToIndexMap.Count;
            }
            vol.LastSyncTimeUtc = DateTime.UtcNow;
            return true;
        }
        finally
        {
            vol.IsRescanning = false;
        }
    }

    /// <summary>
    /// Applies the journal from NextUsn on; false when a full re-read is needed instead: a new
    /// journal id, or entries already overwritten.
    /// </summary>
    private static bool ReadJournal(VolumeIndex vol, SafeFileHandle handle)
    {
        if (!NativeMethods.QueryUsnJournal(handle, out ulong journalId, out long firstUsn, out _)
            || journalId != vol.UsnJournalId || vol.NextUsn < firstUsn)
        {
            return false;
        }

        var buffer = new byte[BufferSize];
        long usn = vol.NextUsn;
        while (true)
        {
            if (!NativeMethods.ReadUsnJournal(handle, journalId, usn, buffer, out int length)) return false;
            if (length <= 8) break;
            foreach (UsnRecord record in ParseRecords(buffer, length)) ApplyRecord(vol, handle, record);
            usn = BinaryPrimitives.ReadInt64LittleEndian(buffer);
        }

        vol.NextUsn = usn;
        lock (vol.LockObj) vol.TotalFileCount = vol.FrnToIndexMap.Count;
        vol.LastSyncTimeUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// A deleted or renamed-from entry frees its slot; a created or renamed-to entry is appended
    /// as a new node, freeing an older slot of the same Frn that names something else; a data
    /// change reads the size and time again.
    /// </summary>
    private static void ApplyRecord(VolumeIndex vol, SafeFileHandle handle, in UsnRecord record)
    {
        bool removed = (record.Reason & (USN_REASON_FILE_DELETE | USN_REASON_RENAME_OLD_NAME)) != 0;
        bool added = !removed && (record.Reason & (USN_REASON_FILE_CREATE | USN_REASON_RENAME_NEW_NAME)) != 0;
        long sizeBytes = 0, lastWriteTicks = 0;
        bool reread = !removed && (record.Reason & USN_REASON_DATA_CHANGE) != 0
            && NativeMethods.GetFileInfoById(handle, record.Frn, out sizeBytes, out lastWriteTicks);

        lock (vol.LockObj)
        {
            int index = vol.FrnToIndexMap.TryGetValue(record.Frn, out int found) ? found : -1;
            if (index >= 0 && (removed || (added && !IsSameEntry(vol, vol.Nodes[index], record))))
            {
                vol.Nodes[index] = WithFrnAndInfo(vol.Nodes[index], 0, vol.Nodes[index].LastWriteTimeUtcTicks, vol.Nodes[index].SizeBytes);
                vol.FrnToIndexMap.Remove(record.Frn);
                vol.TrigramIndex?.RemoveNode(index);
                index = -1;
            }
            if (added && index < 0)
            {
                index = AppendNode(vol, record);
                vol.TrigramIndex?.AddNode(index);
            }
            if (reread && index >= 0)
            {
                vol.Nodes[index] = WithFrnAndInfo(vol.Nodes[index], record.Frn, lastWriteTicks, sizeBytes);
            }
            vol.SizeIndexDirty = true;
        }
    }

    private static bool IsSameEntry(VolumeIndex vol, in CompactFileNode node, in UsnRecord record)
    {
        return node.ParentFrn == record.ParentFrn && vol.GetNameSpan(node).SequenceEqual(record.Name);
    }

    /// <summary>
    /// Appends the record as a node with size 0 until the repair pass reads it; caller holds
    /// LockObj.
    /// </summary>
    private static int AppendNode(VolumeIndex vol, in UsnRecord record)
    {
        var (offset, length) = vol.AppendName(record.Name);
        long ticks = record.TimeStamp > 0 ? DateTime.FromFileTimeUtc(record.TimeStamp).Ticks : 0;
        int index = vol.Nodes.Count;
        vol.AddNode(new CompactFileNode(record.Frn, record.ParentFrn, record.Attributes, ticks, 0, offset, length));
        return index;
    }

    private static CompactFileNode WithFrnAndInfo(in CompactFileNode node, ulong frn, long lastWriteTimeUtcTicks, long sizeBytes)
    {
        return new CompactFileNode(frn, node.ParentFrn, node.Attributes, lastWriteTimeUtcTicks, sizeBytes, node.NameOffset, node.NameLength);
    }

    /// <summary>
    /// The buffer starts with the next reference number or USN; USN_RECORD_V2 entries follow,
    /// each RecordLength bytes long.
    /// </summary>
    private static List<UsnRecord> ParseRecords(byte[] buffer, int length)
    {
        var records = new List<UsnRecord>();
        int offset = 8;
        while (offset + UsnRecordHeaderLength <= length)
        {
            ReadOnlySpan<byte> record = buffer.AsSpan(offset, length - offset);
            int recordLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(record);
            if (recordLength < UsnRecordHeaderLength || recordLength > record.Length) break;
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(record[56..]);
            int nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[58..]);
            records.Add(new UsnRecord(
                BinaryPrimitives.ReadUInt64LittleEndian(record[8..]),
                BinaryPrimitives.ReadUInt64LittleEndian(record[16..]),
                BinaryPrimitives.ReadInt64LittleEndian(record[32..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[40..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[52..]),
                Encoding.Unicode.GetString(record.Slice(nameOffset, nameLength))));
            offset += recordLength;
        }
        return records;
    }

    /// <summary>
    /// The repair pass: walks each volume's nodes from RepairCursorIndex and fills in their size
    /// and last-write time, while background work isn't paused.
    /// </summary>
    private void RepairLoop()
    {
        while (true)
        {
            _repairGate.Wait();
            bool worked = false;
            foreach (VolumeIndex vol in SnapshotVolumes())
            {
                worked |= RepairBatch(vol);
            }
            if (!worked) Thread.Sleep(RepairIdleDelayMs);
        }
    }

    private bool RepairBatch(VolumeIndex vol)
    {
        if (vol.IsRescanning || vol.RepairCursorIndex >= vol.Nodes.Count) return false;
        using SafeFileHandle handle = NativeMethods.OpenVolume(vol.DriveLetter);
        if (handle.IsInvalid) return false;

        for (int n = 0; n < RepairBatchSize && _repairGate.IsSet; n++)
        {
            int index;
            CompactFileNode node;
            lock (vol.LockObj)
            {
                index = vol.RepairCursorIndex;
                if (index >= vol.Nodes.Count) break;
                node = vol.Nodes[index];
            }
            long sizeBytes = 0, lastWriteTicks = 0;
            bool read = node.Frn != 0 && NativeMethods.GetFileInfoById(handle, node.Frn, out sizeBytes, out lastWriteTicks);

            lock (vol.LockObj)
            {
                // The cursor moves past a node only once it is filled in, so a cursor at
                // Nodes.Count means every size is known. A volume read again meanwhile has reset
                // the cursor, and a freed slot is left as it is.
                if (vol.RepairCursorIndex != index) continue;
                if (read && index < vol.Nodes.Count && vol.Nodes[index].Frn == node.Frn)
                {
                    vol.Nodes[index] = WithFrnAndInfo(vol.Nodes[index], node.Frn, lastWriteTicks, sizeBytes);
                    vol.SizeIndexDirty = true;
                }
                vol.RepairCursorIndex = index + 1;
            }
        }
        return true;
    }
}
