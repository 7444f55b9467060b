using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CydaRio.Models;

namespace CydaRio.Services
{
    /// <summary>
    /// Searches the Radio Browser API. The server is the setting CYDARIO_RADIO_BROWSER_URL when
    /// it is set, and otherwise one picked from the public API's server list.
    /// </summary>
    public class RadioBrowserService
    {
        private const string ServerSetting = "CYDARIO_RADIO_BROWSER_URL";
        private const string PublicApi = "https://all.api.radio-browser.info";

        private static readonly HttpClient Http = CreateHttpClient();

        private readonly string? _configuredServer = Environment.GetEnvironmentVariable(ServerSetting);
        private string _server;

        public RadioBrowserService()
        {
            // Until InitializeAsync picks a server, searches go to the setting or to the public
            // name that answers from every server.
            _server = (string.IsNullOrWhiteSpace(_configuredServer) ? PublicApi : _configuredServer).TrimEnd('/');
        }

        /// <summary>
        /// Picks a server from the public API's list when no setting names one; on failure the
        /// current server stays.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (!string.IsNullOrWhiteSpace(_configuredServer)) return;
            try
            {
                var servers = await Http.GetFromJsonAsync<List<ServerEntry>>(PublicApi + "/json/servers");
                if (servers != null && servers.Count > 0)
                {
                    _server = "https://" + servers[Random.Shared.Next(servers.Count)].Name;
                }
            }
            catch (Exception)
            {
            }
        }

        public Task<List<RadioStation>> SearchByTagAsync(string tag, int limit)
        {
            return GetStationsAsync("bytag", tag, limit);
        }

        public Task<List<RadioStation>> SearchByNameAsync(string name, int limit)
        {
            return GetStationsAsync("byname", name, limit);
        }

        /// <summary>
        /// A failed request gives an empty list; nothing is thrown to the dialog's handlers.
        /// </summary>
        private async Task<List<RadioStation>> GetStationsAsync(string kind, string term, int limit)
        {
            try
            {
                string url = $"{_server}/json/stations/{kind}/{Uri.EscapeDataString(term)}?limit={limit}";
                return await Http.GetFromJsonAsync<List<RadioStation>>(url) ?? new List<RadioStation>();
            }
            catch (Exception)
            {
                return new List<RadioStation>();
            }
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The API asks every client to name itself.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CydaRio/1.0");
            return client;
        }

        private sealed class ServerEntry
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;
        }
    }
}
