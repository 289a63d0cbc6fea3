/*
 * Feed address comes from DROPS_FEED_URL or a built-in default; polling runs every minute.
 */
using System;

namespace ZN_Drops_Launcher;

public static class Config
{
    public static readonly string EndpointUrl = Environment.GetEnvironmentVariable("DROPS_FEED_URL") ?? "https://drops-feed.example/feed/drops.json?all_drops=false&al=true";
    public const int PollIntervalMinutes = 1;
}
