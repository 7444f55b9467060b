using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MftService;

public sealed class TrigramIndex
{
    public const int DeltaRebuildThreshold = 10_000;
    public const int ShortQueryLimit = 1000;

    private readonly VolumeIndex _vol;
    private readonly MftIndexEngine _engine;

    // Immutable-ish snapshot replaced atomically
    private volatile Dictionary<uint, int[]> _index = [];

    // Cap on nodes present at last build — delta holds only nodes beyond this
    private int _nodeCount;
    private int _indexedNodeCount;

    // Delta: uint trigram → append-only node-ID list
    private readonly object _deltaLock = new();
    private Dictionary<uint, List<int>> _delta = [];
    private HashSet<int> _removedDelta = [];
    private int _deltaCount;
    public int DeltaCount { get { lock (_deltaLock) return _deltaCount; } }
    public int IndexedNodeCount => _indexedNodeCount;
    public int UniqueTrigrams => _index.Count;
    private volatile bool _rebuildRequested;

    public TrigramIndex(VolumeIndex vol, MftIndexEngine engine)
    {
        _vol = vol;
        _engine = engine;
    }

    public bool IsBuilt => _index.Count > 0;

    // ─── Trigram hash from raw chars (avoids string allocation) ───
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint GetTrigramHash(ReadOnlySpan<char> name, int offset)
    {
        uint a = char.ToUpperInvariant(name[offset]);
        uint b = char.ToUpperInvariant(name[offset + 1]);
        uint c = char.ToUpperInvariant(name[offset + 2]);
        return (a << 16) | (b << 8) | c;
    }

    // ─────────────────────────── BUILD ───────────────────────────

    public void Build(int nodeCount)
    {
        _nodeCount = nodeCount;
        
        var nodes = _vol.Nodes;

        // Pass 1: count how many nodes contain each trigram
        var counts = new Dictionary<uint, int>(200_000);
        int count = 0;
        
        // Nodes are copied in chunks of DeltaRebuildThreshold, so the volume lock is held for one
        // chunk at a time and never for the whole table. For example, 25,000 nodes give chunks
        // starting at 0, 10,000 and 20,000.
        for (int start = 0; start < nodeCount; start += DeltaRebuildThreshold)
        {
            int end = Math.Min(start + DeltaRebuildThreshold, nodeCount);
            var snapshot = new List<(int nodeId, string name)>(DeltaRebuildThreshold);
            lock (_vol.LockObj)
            {
                for (int ni = start; ni < end; ni++)
                {
                    CompactFileNode n = nodes[ni];
                    // An Frn of 0 marks an unused slot. Names shorter than 3 chars have no trigram
                    // and can never be found by this index.
                    if (n.Frn == 0) continue;
                    var span = _vol.GetNameSpan(in n);
                    if (span.Length < 3) continue;
                    snapshot.Add((ni, new string(span)));
                }
            }
            foreach (var (_, name) in snapshot)
            {
                count++;
                var nameSpan = name.AsSpan();

                uint last = uint.MaxValue;
                for (int i = 0; i <= nameSpan.Length - 3; i++)
                {
                    uint h = GetTrigramHash(nameSpan, i);
                    // A trigram is skipped only when it equals the one just before it. For "AAAA"
                    // the two identical "AAA" trigrams count once, but a repeat that is not
                    // adjacent, as in "ABCXABC", counts twice, so a count can exceed what pass 2
                    // writes: pass 2, like the delta, puts a node into a posting list only once.
                    if (h != last)
                    {
                        last = h;
                        counts.TryGetValue(h, out int c);
                        counts[h] = c + 1;
                    }
                }
            }
        }
        _indexedNodeCount = count;

        // Pass 2: allocate arrays, fill
        var index = new Dictionary<uint, int[]>(counts.Count);
        var counters = new Dictionary<uint, int>(counts.Count);
        foreach (var kvp in counts)
        {
            index[kvp.Key] = new int[kvp.Value];
            counters[kvp.Key] = 0;
        }

        // Pass 2 reads the names again. If a name changed between the passes, a trigram could
        // need more slots than were counted; the writes stop at the counted slots.
        for (int start = 0; start < nodeCount; start += DeltaRebuildThreshold)
        {
            int end = Math.Min(start + DeltaRebuildThreshold, nodeCount);
            var snapshot = new List<(int nodeId, string name)>(DeltaRebuildThreshold);
            lock (_vol.LockObj)
            {
                for (int ni = start; ni < end; ni++)
                {
                    CompactFileNode n = nodes[ni];
                    if (n.Frn == 0) continue;
                    var span = _vol.GetNameSpan(in n);
                    if (span.Length < 3) continue;
                    snapshot.Add((ni, new string(span)));
                }
            }
            foreach (var (nodeId, name) in snapshot)
            {
                var nameSpan = name.AsSpan();
                uint last = uint.MaxValue;
                for (int i = 0; i <= nameSpan.Length - 3; i++)
                {
                    uint h = GetTrigramHash(nameSpan, i);
                    if (h != last)
                    {
                        last = h;
                        if (index.TryGetValue(h, out var arr) && counters[h] < arr.Length)
                        {
                            int pos = counters[h];
                            if (pos > 0 && arr[pos - 1] == nodeId) continue;
                            arr[pos] = nodeId;
                            counters[h] = pos + 1;
                        }
                    }
                }
            }
        }

        // Slots left unwritten are cut off, so no posting list holds a node that wasn't written.
        foreach (var kvp in counters)
            if (kvp.Value < index[kvp.Key].Length) index[kvp.Key] = index[kvp.Key][..kvp.Value];

        // Sort every posting list for intersection
        foreach (var arr in index.Values)
            Array.Sort(arr);

        // The finished dictionary is published with a single reference swap. A search that has
        // already read the old reference keeps using that complete snapshot and never sees a
        // half-filled index.
        _index = index;
        
        // Rebuild any delta for nodes added *during* this build's snapshot window
        try
        {
            var newDelta = new Dictionary<uint, List<int>>();
            int deltaCount = 0;
            // Re-add any nodes beyond _nodeCount that appeared while we were building
            lock (_vol.LockObj)
            {
                var curNodes = _vol.Nodes;
                // The loop starts at nodeCount because the base index covers only the nodes below
                // it. Any node appended after the snapshot is put into the fresh delta.
                for (int ni = nodeCount; ni < curNodes.Count; ni++)
                {
                    CompactFileNode n = curNodes[ni];
                    if (n.Frn == 0) continue;
                    var span = _vol.GetNameSpan(in n);
                    if (span.Length < 3) continue;
                    uint last = uint.MaxValue;
                    for (int i = 0; i <= span.Length - 3; i++)
                    {
                        uint h = GetTrigramHash(span, i);
                        if (h != last)
                        {
                            last = h;
                            if (!newDelta.TryGetValue(h, out var lst)) { lst = new List<int>(4); newDelta[h] = lst; }
                            if (lst.Count == 0 || lst[^1] != ni) lst.Add(ni);
                        }
                    }
                    deltaCount++;
                }
                // The delta and the removed set are replaced together, and only after the new base
                // index is live. A node that was removed before the build but is still in the
                // snapshot therefore stops being filtered out. The volume lock is still held, so
                // no AddNode falls between the scan above and the swap.
                lock (_deltaLock)
                {
                    _delta = newDelta;
                    _removedDelta = [];
                    _deltaCount = deltaCount;
                }
            }
        }
        catch
        {
            lock (_deltaLock) { _delta = []; _removedDelta = []; _deltaCount = 0; }
        }
    }

    // ─────────────────────────── INCREMENTAL ADD ───────────────────────────

    public void AddNode(int nodeId)
    {
        var nodes = _vol.Nodes;
        if (nodeId >= nodes.Count) return;
        CompactFileNode node = nodes[nodeId];
        if (node.Frn == 0) return;
        var span = _vol.GetNameSpan(in node);
        if (span.Length < 3) return;
        uint last = uint.MaxValue;
        lock (_deltaLock)
        {
            for (int i = 0; i <= span.Length - 3; i++)
            {
                uint h = GetTrigramHash(span, i);
                if (h != last)
                {
                    last = h;
                    if (!_delta.TryGetValue(h, out var lst)) { lst = new List<int>(4); _delta[h] = lst; }
                    // Dedup here is against the last entry only. A second AddNode call for the
                    // same id can append it again, and MergeDelta later drops the repeat through
                    // its present set.
                    if (lst.Count == 0 || lst[^1] != nodeId) lst.Add(nodeId);
                }
            }
            _deltaCount++;
        }
        // _deltaCount is read outside the lock here. A stale read only delays or repeats the
        // request, because RequestRebuild ignores calls while a rebuild is already pending.
        if (_deltaCount >= DeltaRebuildThreshold) RequestRebuild();
    }

    public void RemoveNode(int nodeId)
    {
        bool shouldRebuild;
        lock (_deltaLock)
        {
            _removedDelta.Add(nodeId);
            shouldRebuild = _removedDelta.Count >= DeltaRebuildThreshold;
        }
        if (shouldRebuild) RequestRebuild();
    }

    // ─────────────────────────── FULL REBUILD (LAZY) ───────────────────────────

    public void Rebuild()
    {
        Build(_vol.Nodes.Count);
    }

    private void RequestRebuild()
    {
        // Setting the flag under the lock lets only one background rebuild run at a time. The flag
        // is cleared in finally, so a failed rebuild still allows later requests.
        lock (_deltaLock) { if (_rebuildRequested) return; _rebuildRequested = true; }
        Task.Run(() => { try { Rebuild(); } catch (Exception) { } finally { _rebuildRequested = false; } });
    }

    // ─────────────────────────── SEARCH ───────────────────────────

    private static int IntersectInPlace(int[] a, int aLen, int[] b)
    {
        int i = 0, j = 0, out_ = 0;
        while (i < aLen && j < b.Length)
        {
            int av = a[i], bv = b[j];
            if (av == bv) { a[out_++] = av; i++; j++; }
            else if (av < bv)      i++;
            else                   j++;
        }
        return out_;
    }

    /// <summary>
    /// Returns raw trigram candidate node IDs (not filtered for timestamp/deleted/dir).
    /// Caller must verify the full filter condition.
    /// Returns null if trigram index not applicable.
    /// </summary>
    public int[]? SearchCandidates(string query, StringComparison comparison,
                                   out int candidateCount)
    {
        candidateCount = 0;
        // Queries shorter than 3 chars return null, and the caller must then fall back to a full
        // scan. An empty array means no candidates at all, which is different.
        if (!IsBuilt || query.Length < 3) return null;

        var querySpan = query.AsSpan();
        int trigramCount = querySpan.Length - 2;
        if (trigramCount <= 0) return null;

        // Snapshot current structures
        var index = _index;
        HashSet<int>? removedSnapshot;
        // The removed set is copied under the lock so that stripping removed nodes later can run
        // without holding it while other threads keep calling RemoveNode.
        lock (_deltaLock) { removedSnapshot = [.._removedDelta]; }

        // Intersect posting lists
        int[]? result = null;
        int resultCount = 0;
        uint lastHash = uint.MaxValue;
        bool emptyIntersection = false;

        for (int i = 0; i < trigramCount; i++)
        {
            uint h = GetTrigramHash(querySpan, i);
            if (h == lastHash) continue;   // deduplicate consecutive same trigrams
            lastHash = h;

            if (!index.TryGetValue(h, out var nodeIds) || nodeIds.Length == 0)
            { emptyIntersection = true; break; }

            if (result is null)
            {
                // The first posting list is copied because intersecting in place would otherwise
                // write into the shared index array.
                resultCount = nodeIds.Length;
                result = new int[resultCount];
                Array.Copy(nodeIds, result, resultCount);
                continue;
            }

            int newCount = IntersectInPlace(result, resultCount, nodeIds);
            if (newCount == 0) { emptyIntersection = true; break; }
            resultCount = newCount;
        }
        if (emptyIntersection) { result = Array.Empty<int>(); resultCount = 0; }

        // Merge delta for substring (delta contains newly-added nodes)
        result = MergeDelta(querySpan, result!, resultCount,
                            maxLimit: int.MaxValue, out resultCount);

        if (resultCount == 0) { candidateCount = 0; return result; }

        // Strip removed nodes (compact in-place)
        int keepCount = 0;
        for (int i = 0; i < resultCount; i++)
            if (!removedSnapshot.Contains(result[i]))
                result[keepCount++] = result[i];

        candidateCount = keepCount;
        return result;
    }

    // ─────────────────────────── Helpers ───────────────────────────

    /// <summary>
    /// Merges delta trigram hits into the candidate list. Dedup via HashSet.
    /// </summary>
    private int[] MergeDelta(ReadOnlySpan<char> querySpan, int[] candidates,
                             int candidateCount, int maxLimit, out int newCount)
    {
        int trigramCount = querySpan.Length - 2;
        // Use a HashSet only for the candidate membership check
        var present = new HashSet<int>(candidateCount);
        for (int i = 0; i < candidateCount; i++) present.Add(candidates[i]);

        var extra = new List<int>(16);
        uint lastHash = uint.MaxValue;
        for (int i = 0; i < trigramCount; i++)
        {
            uint h = GetTrigramHash(querySpan, i);
            if (h == lastHash) continue;
            lastHash = h;

            // Snapshot under the lock so iteration needs no lock
            List<int>? snap;
            lock (_deltaLock)
                snap = _delta.TryGetValue(h, out var deltaIds) ? new List<int>(deltaIds) : null;
            if (snap is null) continue;

            foreach (int nid in snap)
            {
                if (present.Contains(nid)) continue;
                // When extra.Count reaches maxLimit, only the current trigram's loop stops, not
                // the outer one. With int.MaxValue as the limit this never happens.
                if (extra.Count >= maxLimit) break;
                present.Add(nid);
                extra.Add(nid);
            }
        }

        if (extra.Count == 0) { newCount = candidateCount; return candidates; }

        var merged = new int[candidateCount + extra.Count];
        Array.Copy(candidates, merged, candidateCount);
        for (int i = 0; i < extra.Count; i++)
            merged[candidateCount + i] = extra[i];
        newCount = merged.Length;
        return merged;
    }
}
