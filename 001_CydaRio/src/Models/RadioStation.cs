using System.Text.Json.Serialization;

namespace CydaRio.Models
{
    /// <summary>
    /// One station of a Radio Browser API search.
    /// </summary>
    public class RadioStation
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("stationuuid")]
        public string StationUuid { get; set; } = string.Empty;
    }
}
