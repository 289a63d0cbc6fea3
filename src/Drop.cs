/*
 * One timed drop, read from the feed's snake_case JSON and also used to store custom drops.
 */
using System;
using System.Text.Json.Serialization;

namespace ZN_Drops_Launcher;

public class Drop
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("start_date")]
    public DateTimeOffset StartDate { get; set; }

    [JsonPropertyName("end_date")]
    public DateTimeOffset EndDate { get; set; }

    [JsonPropertyName("is_live")]
    public bool IsLive { get; set; }

    /// <summary>
    /// Decides how App keys and launches this drop; custom drops also go live inside their window.
    /// </summary>
    [JsonPropertyName("is_custom")]
    public bool IsCustom { get; set; }

    [JsonPropertyName("auto_launch_url")]
    public string? AutoLaunchUrl { get; set; }

    [JsonPropertyName("image")]
    public string? Image { get; set; }
}
