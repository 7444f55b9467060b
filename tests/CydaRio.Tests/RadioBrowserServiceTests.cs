using System.Net;
using System.Net.Sockets;
using CydaRio.Services;
using RadioBrowser;
using Xunit;

namespace CydaRio.Tests;

public sealed class RadioBrowserServiceTests
{
    [Fact]
    public async Task Searches_by_tag_and_by_name_against_the_configured_server()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new RadioBrowserServer(port, Path.Combine(AppContext.BaseDirectory, "stations.json"));
        Environment.SetEnvironmentVariable("CYDARIO_RADIO_BROWSER_URL", $"http://127.0.0.1:{port}/");
        var service = new RadioBrowserService();
        await service.InitializeAsync();

        var byTag = await service.SearchByTagAsync("ANIME", 30);
        var byName = await service.SearchByNameAsync("jazz", 2);

        Assert.Equal(new[] { "Anime Song Hour", "Jazz Anime Classics" }, byTag.Select(s => s.Name));
        Assert.Equal("0b3c1a6e-0002-4c1e-9a10-000000000002", byTag[0].StationUuid);
        Assert.Equal(new[] { "Night Jazz Lounge", "Blue Note Jazz Café" }, byName.Select(s => s.Name));

        // With the listener closed, the search must come back empty rather than fail.
        server.Dispose();
        Assert.Empty(await service.SearchByNameAsync("jazz", 2));
    }
}
