namespace MftService;

/// <summary>
/// One search hit, with the fields that the pipe's search reply writes.
/// </summary>
public sealed record SearchResultItem(
    string Name,
    string Directory,
    string FullPath,
    bool IsDirectory,
    long LastWriteTimeUtcTicks,
    long SizeBytes);
