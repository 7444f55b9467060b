/*
 * Exercises the MFT index service end to end over its named pipe. A single ServiceFixture per test
 * class starts the engine on a background thread and the pipe server, and waits until drive D is
 * reported. Every Send opens a new connection, writes one JSON line and reads one JSON line back.
 * Each test creates files under its own folder of the shared root, syncs D and searches within
 * that folder. Sizes are filled in by a background repair pass, so tests that check sizes first
 * wait for that pass to reach the last node.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MftService;
using Xunit;

namespace MftService.Tests;

/// <summary>
/// Starts the engine and the pipe server as Program does, on drive D served by the stand-in
/// volume from a temporary folder. Each test works in its own folder of D and scopes its searches
/// to it.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("mftservice-tests").FullName;
    private readonly NamedPipeServer _server;

    public ServiceFixture()
    {
        // Maps drive D to the temporary root, and is set before the engine is created.
        Environment.SetEnvironmentVariable("MFTSERVICE_VOLUMES", "D=" + Root);
        var engine = new MftIndexEngine();
        // Initialization runs on the thread pool, so the server starts at once. The constructor
        // then polls status until the single volume shows up.
        Task.Run(engine.InitializeAllNtfsVolumes);
        _server = new NamedPipeServer(engine);
        _server.Start();
        WaitUntil(() => Status().GetProperty("volumes").GetArrayLength() == 1);
    }

    public JsonElement Send(string requestLine)
    {
        using var pipe = new NamedPipeClientStream(".", NamedPipeServer.PIPE_NAME, PipeDirection.InOut);
        pipe.Connect(10_000);
        // No byte order mark, so the server's first line starts with the JSON itself. AutoFlush
        // sends the line before ReadLine blocks. leaveOpen lets the pipe's own using close the
        // stream.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // A buffer size of -1 means the default size.
        using var reader = new StreamReader(pipe, Encoding.UTF8, true, -1, leaveOpen: true);
        writer.WriteLine(requestLine);
        // Clone gives an element that no longer depends on the JsonDocument, which is not kept.
        return JsonDocument.Parse(reader.ReadLine()!).RootElement.Clone();
    }

    public JsonElement Send(object request) => Send(JsonSerializer.Serialize(request));

    public JsonElement Status() => Send(new { action = "status" }).GetProperty("status");

    public JsonElement Volume() => Status().GetProperty("volumes")[0];

    public bool Sync() => Send(new { action = "sync", drive = "D" }).GetProperty("success").GetBoolean();

    public void WaitForRepair() => WaitUntil(() =>
    {
        JsonElement vol = Volume();
        // Repair is finished once its cursor has passed every node of the volume.
        return vol.GetProperty("repairCursorIndex").GetInt32() == vol.GetProperty("nodeCount").GetInt32();
    });

    public static void WaitUntil(Func<bool> condition)
    {
        // Checks at most 200 times, 50 ms apart, which is about 10 seconds. The assert evaluates
        // the condition once more, so a condition that turns true during the last sleep still
        // passes.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(Root, true);
    }
}

public sealed class PipeServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public PipeServiceTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// Makes the test's folder with the given files (relative path and size), syncs D and gives
    /// the scope "D:\name".
    /// </summary>
    private string Folder(string name, params (string Path, int Size)[] files)
    {
        foreach (var (path, size) in files)
        {
            string full = Path.Combine(_service.Root, name, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, new byte[size]);
        }
        // The sync covers all of D, so files left by other tests are indexed as well, which is why
        // each test scopes its searches to its own folder.
        Assert.True(_service.Sync());
        return @"D:\" + name;
    }

    private JsonElement Search(string query, string scope, string type = "all", bool caseSensitive = false, bool sizePriority = false, int limit = 100)
    {
        // The anonymous object's property names become the JSON keys exactly as written, because
        // no naming policy is set.
        JsonElement reply = _service.Send(new { action = "search", query, scope, type, limit, caseSensitive, sizePriority });
        // The reply text is the assert message, so a failure shows the server's error.
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        return reply;
    }

    private static string[] Names(JsonElement reply) =>
        reply.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    [Fact]
    public void Ping_answers_pong()
    {
        JsonElement reply = _service.Send(new { action = "ping" });
        Assert.Equal("pong", reply.GetProperty("message").GetString());
    }

    [Fact]
    public void Search_finds_part_of_a_name_with_its_full_path_and_once_repaired_its_size()
    {
        string scope = Folder("find", (@"Users/me/quarterly_report.txt", 1234));
        _service.WaitForRepair();

        // The mixed-case fragment matches "quarterly_report.txt" because search ignores case by
        // default. The returned paths use backslashes even though the file was created with
        // forward slashes.
        JsonElement item = Search("ARTERLY_rep", scope).GetProperty("items")[0];
        Assert.Equal(@"D:\find\Users\me\quarterly_report.txt", item.GetProperty("fullPath").GetString());
        Assert.Equal(@"D:\find\Users\me", item.GetProperty("directory").GetString());
        Assert.Equal(1234, item.GetProperty("sizeBytes").GetInt64());
        Assert.False(item.GetProperty("isDirectory").GetBoolean());
    }

    [Fact]
    public void Rebuild_reads_the_volume_again_and_an_unknown_drive_fails()
    {
        Folder("rebuild", ("before.txt", 1));
        // after.txt is written after the sync inside Folder, so only the full rebuild can find it.
        File.WriteAllBytes(Path.Combine(_service.Root, "rebuild", "after.txt"), new byte[1]);

        Assert.True(_service.Send(new { action = "rebuild", drive = "D" }).GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "after.txt" }, Names(Search("after", @"D:\rebuild")));
        // Q is not among the configured volumes, so both rebuild and sync must report failure.
        Assert.False(_service.Send(new { action = "rebuild", drive = "Q" }).GetProperty("success").GetBoolean());
        Assert.False(_service.Send(new { action = "sync", drive = "Q" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Sync_sees_a_created_a_renamed_and_a_deleted_file()
    {
        string scope = Folder("sync", ("keep_old.txt", 1), ("gone.txt", 1));
        string folder = Path.Combine(_service.Root, "sync");
        // The rename, delete and create all happen after the first sync. The second sync must drop
        // keep_old.txt and gone.txt and add the two new names, leaving a total of exactly 2.
        File.Move(Path.Combine(folder, "keep_old.txt"), Path.Combine(folder, "keep_new.txt"));
        File.Delete(Path.Combine(folder, "gone.txt"));
        File.WriteAllBytes(Path.Combine(folder, "fresh.txt"), new byte[1]);

        Assert.True(_service.Sync());
        Assert.Equal(new[] { "fresh.txt", "keep_new.txt" }, Names(Search(".txt", scope)).Order());
        Assert.Equal(2, Search(".txt", scope).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public void Status_reports_the_volume_and_its_index()
    {
        Folder("status", ("one.txt", 1));
        _service.WaitForRepair();

        JsonElement vol = _service.Volume();
        Assert.Equal("D", vol.GetProperty("drive").GetString());
        Assert.False(vol.GetProperty("isRescanning").GetBoolean());
        // At least the "status" folder and one.txt are counted.
        Assert.True(vol.GetProperty("totalFileCount").GetInt32() >= 2);
        // Passes whether the names are counted under uniqueTrigrams or under deltaCount.
        Assert.True(vol.GetProperty("uniqueTrigrams").GetInt32() + vol.GetProperty("deltaCount").GetInt32() > 0);
        Assert.False(_service.Status().GetProperty("backgroundWorkPaused").GetBoolean());
    }

    [Fact]
    public void Pause_repair_holds_the_size_pass_until_resume_repair()
    {
        Assert.True(_service.Send(new { action = "pause_repair" }).GetProperty("success").GetBoolean());
        try
        {
            Assert.True(_service.Status().GetProperty("backgroundWorkPaused").GetBoolean());
            string scope = Folder("pause", ("paused.bin", 500));
            // Gives the repair pass time it would use if it were running. While paused, the new
            // file's size must still read 0 instead of 500.
            Thread.Sleep(1000);
            Assert.Equal(0, Search("paused", scope).GetProperty("items")[0].GetProperty("sizeBytes").GetInt64());

            Assert.True(_service.Send(new { action = "resume_repair" }).GetProperty("success").GetBoolean());
            _service.WaitForRepair();
            Assert.Equal(500, Search("paused", scope).GetProperty("items")[0].GetProperty("sizeBytes").GetInt64());
        }
        finally
        {
            // Resumes even if an assert failed, because the fixture and its paused state are
            // shared with the later tests.
            _service.Send(new { action = "resume_repair" });
        }
    }

    [Fact]
    public void Gc_succeeds()
    {
        Assert.True(_service.Send(new { action = "gc" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Reload_settings_applies_the_search_time_limit()
    {
        string scope = Folder("limit", ("limited.txt", 1));
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "mftservice.settings.json");
        string original = File.ReadAllText(settingsPath);
        try
        {
            // A limit of 0 ms must make every search fail with a "time limit" error.
            File.WriteAllText(settingsPath, "{ \"searchTimeLimitMs\": 0 }");
            Assert.True(_service.Send(new { action = "reload_settings" }).GetProperty("success").GetBoolean());
            JsonElement reply = _service.Send(new { action = "search", query = "limited", scope });
            Assert.False(reply.GetProperty("success").GetBoolean());
            Assert.Contains("time limit", reply.GetProperty("error").GetString());
        }
        finally
        {
            // Restores the settings file and reloads it. The final assert then proves that
            // searching works again.
            File.WriteAllText(settingsPath, original);
            _service.Send(new { action = "reload_settings" });
        }
        Assert.Single(Names(Search("limited", scope)));
    }

    [Fact]
    public void Unknown_action_and_bad_json_fail()
    {
        Assert.False(_service.Send(new { action = "explode" }).GetProperty("success").GetBoolean());
        Assert.False(_service.Send("{ not json").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Short_query_scans_every_name_up_to_the_short_query_limit()
    {
        // Creates ShortQueryLimit + 5 empty files named with four padded digits, for example 42
        // gives zq0042.txt. The two-letter query must count only up to ShortQueryLimit and return
        // just the 10 items asked for, while the longer query finds exactly one file.
        var files = Enumerable.Range(0, TrigramIndex.ShortQueryLimit + 5).Select(i => ($"zq{i:D4}.txt", 0)).ToArray();
        string scope = Folder("short", files);

        JsonElement reply = Search("zq", scope, limit: 10);
        Assert.Equal(TrigramIndex.ShortQueryLimit, reply.GetProperty("totalCount").GetInt32());
        Assert.Equal(10, reply.GetProperty("items").GetArrayLength());
        Assert.Equal(new[] { "zq0042.txt" }, Names(Search("zq0042", scope)));
    }

    [Fact]
    public void Type_and_scope_filter_on_folder_boundaries()
    {
        // UsersX shares the prefix "Users" and must be excluded from the Users scope. The folder
        // logs_dir matches "log" itself, but inner.txt inside it does not.
        Folder("scope", (@"Users/log_a.txt", 1), (@"UsersX/log_b.txt", 1), (@"Users/logs_dir/inner.txt", 1));

        Assert.Equal(new[] { "log_a.txt", "logs_dir" }, Names(Search("log", @"D:\scope\Users")).Order());
        // A trailing backslash gives the same scope, and the folder type leaves only logs_dir.
        Assert.Equal(new[] { "logs_dir" }, Names(Search("log", @"D:\scope\Users\", type: "folder")));
        Assert.Equal(new[] { "log_a.txt", "log_b.txt" }, Names(Search("log", @"D:\scope", type: "file")).Order());
    }

    [Fact]
    public void Case_sensitive_search_matches_exact_case_only()
    {
        string scope = Folder("case", ("MixedCase.txt", 1), ("mixedcase.log", 1));

        // With case sensitivity only the exact-case name matches. Without it, the same query finds
        // both names.
        Assert.Equal(new[] { "MixedCase.txt" }, Names(Search("MixedCase", scope, caseSensitive: true)));
        Assert.Equal(2, Search("MixedCase", scope).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public void Size_priority_orders_largest_first()
    {
        // The sizes are 10, 3000 and 200, and they are only known after repair. The limit-1 search
        // keeps sz_large.bin, so results are sorted by size before they are cut to the limit.
        string scope = Folder("size", ("sz_small.bin", 10), ("sz_large.bin", 3000), ("sz_mid.bin", 200));
        _service.WaitForRepair();

        Assert.Equal(new[] { "sz_large.bin", "sz_mid.bin", "sz_small.bin" }, Names(Search("sz_", scope, sizePriority: true)));
        Assert.Equal(new[] { "sz_large.bin" }, Names(Search("sz_", scope, sizePriority: true, limit: 1)));
    }
}
