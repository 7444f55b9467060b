/*
 * Runs a line-based JSON request/response service over a local named pipe on behalf of an
 * `MftIndexEngine`. A background loop keeps creating pipe instances, waits for a client, and hands
 * each connection to its own task so the next instance can be opened at once. Each client sends
 * one JSON object per line. A "search" request is streamed straight to the pipe as one JSON line.
 * Every other action is answered by `ProcessRequest` as a serialized line. All loops share one
 * cancellation source, so `Stop` ends listening and every open session together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MftService;

public class NamedPipeServer
{
    /// <summary>
    /// Clients must open exactly this name; both the ACL and the plain branch below create the pipe
    /// under it.
    /// </summary>
    public const string PIPE_NAME = "CydaRio_MftPipe";
    private readonly MftIndexEngine _engine;
    /// <summary>
    /// One token source covers the accept loop and every client session, so a single `Cancel` stops
    /// them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public NamedPipeServer(MftIndexEngine engine)
    {
        _engine = engine;
    }

    public void Start()
    {
        // Fire-and-forget: `Start` returns at once, and listen errors never reach the caller; they
        // are only logged inside the loop.
        Task.Run(() => ServerLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Only signals cancellation; it does not wait for the loop or any client task to finish.
        _cts.Cancel();
    }

    private async Task ServerLoopAsync(CancellationToken ct)
    {
        // Each pass creates a fresh server instance, so a new client can connect while earlier
        // ones are still being served.
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var pipeSecurity = new PipeSecurity();
                    // Only the account the service runs under may connect.
                    using var identity = WindowsIdentity.GetCurrent();
                    // The access rule below needs a SID, and the code assumes the current identity
                    // has one.
                    var sid = identity.User!;
                    // Grants the service's own account read/write access plus `CreateNewInstance`,
                    // so the loop can keep adding instances to the same pipe. No rule is added for
                    // any other account.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));

                    // `MaxAllowedServerInstances` lets instances pile up, one per connected
                    // client, with no fixed cap from this code.
                    server = NamedPipeServerStreamAcl.Create(
                        PIPE_NAME,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        65536, 65536, pipeSecurity);
                }
                else
                {
                    // Pipe ACLs exist only on Windows; elsewhere the same pipe is created without one.
                    server = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536);
                }

                // After this succeeds, the instance belongs to the client task, which disposes it;
                // the loop no longer touches it.
                await server.WaitForConnectionAsync(ct);
                // The session is not awaited, so the loop goes straight back to creating the next
                // instance.
                _ = Task.Run(() => HandleClientAsync(server, ct), ct);
            }
            catch (OperationCanceledException)
            {
                // Disposes the instance that was still waiting for a client when `Stop` was
                // called, then leaves the loop.
                server?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Drops the broken instance so the next pass starts clean.
                server?.Dispose();
                Console.WriteLine($"[PipeServer] Listen error: {ex.Message}");
                // Pauses for one second before retrying, so a repeating failure does not spin the
                // loop.
                await Task.Delay(1000, ct);
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The session owns the pipe, which is disposed when the client leaves or an error ends the
        // session.
        using (pipe)
        {
            try
            {
                // `leaveOpen` keeps the reader and writer from closing the pipe; only the outer
                // `using` closes it. A buffer size of -1 picks the default.
                using var reader = new StreamReader(pipe, Encoding.UTF8, true, -1, leaveOpen: true);
                // `AutoFlush` sends each response line as soon as it is written, so the client
                // never waits on buffered text.
                using var writer = new StreamWriter(pipe, Encoding.UTF8, -1, leaveOpen: true)
                {
                    AutoFlush = true
                };

                while (pipe.IsConnected && !ct.IsCancellationRequested)
                {
                    string? requestLine = await reader.ReadLineAsync(ct);
                    // A null from a disconnected client, or a blank line, ends the session.
                    if (string.IsNullOrEmpty(requestLine)) break;

                    bool isSearch = false;
                    // Peeks only at "action" to choose the path. Malformed JSON is swallowed here
                    // and falls through to `ProcessRequest`, which replies with the parse error.
                    try
                    {
                        using var doc = JsonDocument.Parse(requestLine);
                        if (doc.RootElement.TryGetProperty("action", out var action) &&
                            action.GetString()?.Equals("search", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            isSearch = true;
                        }
                    }
                    catch { }

                    if (isSearch)
                    {
                        // Search output bypasses `writer` and goes straight to the pipe, so
                        // anything still buffered must go out first to keep responses in order.
                        writer.Flush();
                        await WriteSearchResponseAsync(pipe, requestLine, ct);
                    }
                    else
                    {
                        string responseJson = ProcessRequest(requestLine);
                        await writer.WriteLineAsync(responseJson.AsMemory(), ct);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PipeServer] Client connection error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Handles every non-search action and always returns one JSON string. Any exception, including
    /// bad JSON, becomes `{success:false,error}` instead of ending the session.
    /// </summary>
    private string ProcessRequest(string requestJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(requestJson);
            var root = doc.RootElement;
            // A missing or null "action" becomes "", which lands in the unknown-action reply.
            string action = root.TryGetProperty("action", out var actionElem) ? (actionElem.GetString() ?? "") : "";

            switch (action.ToLowerInvariant())
            {
                case "ping":
                    return JsonSerializer.Serialize(new { success = true, message = "pong" });

                case "status":
                    object engineStatus = _engine.GetEngineStatus();
                    return JsonSerializer.Serialize(new { success = true, status = engineStatus });

                case "sync":
                    string? syncDrive = root.TryGetProperty("drive", out var syncDriveElem) ? syncDriveElem.GetString() : null;
                    if (!string.IsNullOrEmpty(syncDrive))
                    {
                        // Only the first character of "drive" is used, so "C", "C:" and "C:\" all
                        // mean drive C. The second argument is false for a sync and true for a
                        // rebuild below.
                        bool syncOk = _engine.SyncDrive(syncDrive[0], false);
                        return JsonSerializer.Serialize(new { success = syncOk });
                    }
                    else
                    {
                        // With no drive given, every ready fixed NTFS volume is processed, each
                        // letter upper-cased. Per-drive results are ignored, and success is always
                        // reported.
                        var syncDrives = System.IO.DriveInfo.GetDrives()
                            .Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady && d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                            .Select(d => char.ToUpperInvariant(d.Name[0]));
                        foreach (char drive in syncDrives)
                        {
                            _engine.SyncDrive(drive, false);
                        }
                        return JsonSerializer.Serialize(new { success = true });
                    }

                case "rebuild":
                    string? rebuildDrive = root.TryGetProperty("drive", out var rebuildDriveElem) ? rebuildDriveElem.GetString() : null;
                    if (!string.IsNullOrEmpty(rebuildDrive))
                    {
                        bool rebuildOk = _engine.SyncDrive(rebuildDrive[0], true);
                        return JsonSerializer.Serialize(new { success = rebuildOk });
                    }
                    else
                    {
                        var rebuildDrives = System.IO.DriveInfo.GetDrives()
                            .Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady && d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                            .Select(d => char.ToUpperInvariant(d.Name[0]));
                        foreach (char drive in rebuildDrives)
                        {
                            _engine.SyncDrive(drive, true);
                        }
                        return JsonSerializer.Serialize(new { success = true });
                    }

                case "gc":
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    // Collects, runs pending finalizers, then collects again, so objects freed by
                    // finalizers are reclaimed in the second pass. The large object heap is
                    // compacted once.
                    GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                    try
                    {
                        using (var currentProcess = System.Diagnostics.Process.GetCurrentProcess())
                        {
                            // Any failure of this call is ignored, so the reply still reports
                            // success.
                            NativeMethods.EmptyWorkingSet(currentProcess.Handle);
                        }
                    }
                    catch { }
                    return JsonSerializer.Serialize(new { success = true, message = "GC requested successfully" });

                    case "pause_repair":
                    _engine.PauseBackgroundWork();
                    return JsonSerializer.Serialize(new { success = true });

                case "resume_repair":
                    _engine.ResumeBackgroundWork();
                    return JsonSerializer.Serialize(new { success = true });

                case "reload_settings":
                    _engine.ReloadSettings();
                    return JsonSerializer.Serialize(new { success = true });

                    default:
                        // Echoes the action as received, or empty if it was missing.
                        return JsonSerializer.Serialize(new { success = false, error = "Unknown action: " + action });
                }
            }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Parses the search options, runs the engine query and writes one JSON line. A failure before
    /// any output is sent as an error line; a failure during output is only logged, since part of
    /// the line may already be on the pipe.
    /// </summary>
    private async Task WriteSearchResponseAsync(NamedPipeServerStream pipe, string requestJson, CancellationToken ct)
    {
        string query = "";
        string scope = "";
        string type = "all";
        int limit = 1000;
        bool caseSensitive = false;
        bool sizePriority = false;
        List<SearchResultItem>? items = null;
        int totalCount = 0;

        try
        {
            using var doc = JsonDocument.Parse(requestJson);
            var root = doc.RootElement;
            query = root.TryGetProperty("query", out var queryElem) ? (queryElem.GetString() ?? "") : "";
            scope = root.TryGetProperty("scope", out var scopeElem) ? (scopeElem.GetString() ?? "") : "";
            type = root.TryGetProperty("type", out var typeElem) ? (typeElem.GetString() ?? "all") : "all";
            // Values below 1 are raised to 1, so a limit of 0 or -5 asks for a single item.
            limit = root.TryGetProperty("limit", out var limitElem) ? Math.Max(1, limitElem.GetInt32()) : 1000;
            caseSensitive = root.TryGetProperty("caseSensitive", out var csElem) ? csElem.GetBoolean() : false;
            sizePriority = root.TryGetProperty("sizePriority", out var spElem) ? spElem.GetBoolean() : false;

            // `totalCount` comes from the engine and is reported as is, even when the item list is
            // later trimmed.
            items = _engine.Search(query, scope, type, limit, out totalCount, caseSensitive, sizePriority);

            if (!sizePriority && items != null && items.Count > 1)
            {
                // Unless size priority was asked for, results are ordered newest-first by last
                // write time, whatever order the engine returned.
                items.Sort((a, b) => b.LastWriteTimeUtcTicks.CompareTo(a.LastWriteTimeUtcTicks));
                if (items.Count > limit)
                {
                    // Trims after sorting. For example, with 1500 items and a limit of 1000, the
                    // 500 oldest are removed.
                    items.RemoveRange(limit, items.Count - limit);
                }
            }
        }
        catch (Exception ex)
        {
            // Ends with a newline so the client's line-based read sees a complete reply.
            string errorJson = JsonSerializer.Serialize(new { success = false, error = ex.Message });
            byte[] errorBytes = Encoding.UTF8.GetBytes(errorJson + "\n");
            await pipe.WriteAsync(errorBytes, ct);
            await pipe.FlushAsync(ct);
            // Memory is collected after both error and success responses.
            CollectGarbage();
            return;
        }

        try
        {
            var options = new JsonWriterOptions { Indented = false };
            // Writes the JSON token by token straight to the pipe, so the whole response is never
            // built up as one string.
            using (var writer = new Utf8JsonWriter(pipe, options))
            {
                writer.WriteStartObject();
                writer.WriteBoolean("success", true);
                writer.WriteNumber("totalCount", totalCount);
                writer.WriteStartArray("items");

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("name", item.Name);
                        writer.WriteString("directory", item.Directory);
                        writer.WriteString("fullPath", item.FullPath);
                        writer.WriteBoolean("isDirectory", item.IsDirectory);
                        writer.WriteNumber("lastWriteTimeUtcTicks", item.LastWriteTimeUtcTicks);
                        writer.WriteNumber("sizeBytes", item.SizeBytes);
                        writer.WriteEndObject();
                    }
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.Flush();
            }

            // The JSON writer emits no line break, so this newline ends the response line the
            // client is reading.
            byte[] newlineBytes = new byte[] { (byte)'\n' };
            await pipe.WriteAsync(newlineBytes, ct);
            await pipe.FlushAsync(ct);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PipeServer] Search write error: {ex.Message}");
        }
        finally
        {
            CollectGarbage();
        }
    }

    /// <summary>
    /// Same collection sequence as the "gc" action, without the working-set call. Any failure is
    /// ignored.
    /// </summary>
    private static void CollectGarbage()
    {
        try
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        }
        catch { }
    }
}
