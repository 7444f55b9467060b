using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MftService
{
    // Each node is a struct, so no node is a separate object on the GC heap: all nodes lie in
    // one contiguous block of memory.
    public readonly struct CompactFileNode
    {
        public ulong Frn { get; }
        public ulong ParentFrn { get; }
        public uint Attributes { get; }
        public long LastWriteTimeUtcTicks { get; }
        public long SizeBytes { get; }
        public int NameOffset { get; }
        public ushort NameLength { get; }

        public CompactFileNode(ulong frn, ulong parentFrn, uint attributes, long lastWriteTimeUtcTicks, long sizeBytes, int nameOffset, ushort nameLength)
        {
            Frn = frn;
            ParentFrn = parentFrn;
            Attributes = attributes;
            LastWriteTimeUtcTicks = lastWriteTimeUtcTicks;
            SizeBytes = sizeBytes;
            NameOffset = nameOffset;
            NameLength = nameLength;
        }

        /// <summary>
        /// 0x10 is the directory attribute bit in Windows file attributes.
        /// </summary>
        public bool IsDirectory => (Attributes & 0x10) != 0;
    }

    public class VolumeIndex
    {
        public volatile bool IsRescanning = false;
        public char DriveLetter { get; set; }
        public ulong UsnJournalId { get; set; }
        public long NextUsn { get; set; }

        // A plain list of structs: it holds no references, so the GC doesn't scan it.
        public List<CompactFileNode> Nodes { get; } = new List<CompactFileNode>(1000000);

        // A plain Dictionary from each FRN to its node's index.
        public Dictionary<ulong, int> FrnToIndexMap { get; } = new Dictionary<ulong, int>(1000000);

        // One contiguous buffer holding every name.
        public List<char> NameBuffer { get; } = new List<char>(16777216);

        public readonly object LockObj = new object();
        public DateTime LastSyncTimeUtc { get; set; }

        // Repair pass state
        public int RepairCursorIndex = 0;

        // Size ordering and search index state
        public readonly object SyncGate = new object();
        public volatile int[] SizeSortedIndices = Array.Empty<int>();
        public volatile bool SizeIndexReady = false;
        public volatile bool SizeIndexDirty = false;
        public TrigramIndex? TrigramIndex = null;
        public int TotalFileCount = 0;

        // Reads a node's name as a slice of the buffer, safely
        public ReadOnlySpan<char> GetNameSpan(in CompactFileNode node)
        {
            // A record whose name lies outside the current buffer, such as one read after Clear,
            // yields an empty name instead of throwing.
            if (node.NameLength == 0 || node.NameOffset < 0 || (node.NameOffset + node.NameLength) > NameBuffer.Count)
                return ReadOnlySpan<char>.Empty;

            // CollectionsMarshal.AsSpan exposes the list's backing array directly, so the span is
            // only valid until NameBuffer next grows or is cleared; copy it before appending
            // names.
            return CollectionsMarshal.AsSpan(NameBuffer).Slice(node.NameOffset, node.NameLength);
        }

        public string GetNameString(in CompactFileNode node)
        {
            return new string(GetNameSpan(node));
        }

        // Appends a name straight to the contiguous buffer
        public (int Offset, ushort Length) AppendName(string name)
        {
            int offset = NameBuffer.Count;
            NameBuffer.AddRange(name);
            // Names longer than 65535 chars wrap when cast to ushort, so the stored length would
            // be shorter than the text appended.
            return (offset, (ushort)name.Length);
        }

        public void AddNode(CompactFileNode node)
        {
            // The node's position in Nodes is its index; the map and size ordering refer to nodes
            // by this position, so Nodes must only be appended to.
            int index = Nodes.Count;
            Nodes.Add(node);
            // A duplicate Frn overwrites the map entry, leaving the earlier node in Nodes but no
            // longer reachable by id.
            FrnToIndexMap[node.Frn] = index;
        }

        /// <summary>
        /// Resets every derived structure together so no index, cursor or count points into the
        /// emptied lists.
        /// </summary>
        public void Clear()
        {
            Nodes.Clear();
            FrnToIndexMap.Clear();
            NameBuffer.Clear();
            RepairCursorIndex = 0;
            TrigramIndex = null;
            SizeSortedIndices = Array.Empty<int>();
            SizeIndexReady = false;
            SizeIndexDirty = false;
            TotalFileCount = 0;
        }
    }
}
