/*
 * Polls a JSON feed of timed drops on a timer and merges it with user-made custom drops kept in a
 * JSON file. It opens each drop's link in the default browser once the drop starts, and shows the
 * next drop in the main window. CheckDropsAsync is the one pass that does this work: it runs at
 * startup, on each timer tick, when "check now" is requested, and after a custom drop is added or
 * edited. Each pass reads the feed, prunes expired custom drops, picks the drop to display and
 * launches the ones that are due. Opened drops are remembered as keys in _launched and saved to a
 * state file in the user profile, so a restart does not open them again.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZN_Drops_Launcher;

public class App : Application
{
    /// <summary>
    /// Comes from Config.PollIntervalMinutes, so with 1 the timer fires every 60 seconds.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(Config.PollIntervalMinutes);

    /// <summary>
    /// One client is reused for every poll.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly string _endpointUrl = Config.EndpointUrl;
    /// <summary>
    /// Both file paths point into the user profile folder and are set in the constructor.
    /// </summary>
    private readonly string _stateFile;
    private readonly string _customDropsFile;
    /// <summary>
    /// Keys of drops already opened (see LaunchKey); a remote drop's key is its Name alone, so
    /// two remote drops sharing a name open only once.
    /// </summary>
    private readonly HashSet<string> _launched = new();
    /// <summary>
    /// LoadCustomDrops replaces this list as a whole. The dialog callbacks and the expiry pass
    /// change it in place, and each of them then calls SaveCustomDrops.
    /// </summary>
    private List<Drop> _customDrops = new();

    private DispatcherTimer? _timer;
    private MainWindow? _window;

    public App()
    {
        _stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "drops-launcher-state.json");
        _customDropsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "drops-launcher-custom.json");
        // Saved state is loaded before any window exists, so the first pass already knows which
        // drops were opened.
        LoadState();
        LoadCustomDrops();
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _window = new MainWindow();
            _window.CheckNowRequested += CheckDropsAsync;
            _window.TestLaunchRequested += () => LaunchBrowser("https://www.twitch.tv/example_streamer");
            _window.ClearStateRequested += ClearState;
            _window.ExitRequested += () => desktop.Shutdown();
            // The dialog receives a copy of the list. It changes _customDrops only through the
            // three callbacks, which find drops by Name and StartDate together.
            _window.ManageCustomDropsRequested += () =>
            {
                var dialog = new ManageCustomDropsDialog(
                    new List<Drop>(_customDrops),
                    drop =>
                    {
                        // Removes every custom drop with that Name and StartDate, so duplicates
                        // are removed together.
                        _customDrops.RemoveAll(d => d.Name == drop.Name && d.StartDate == drop.StartDate);
                        SaveCustomDrops();
                    },
                    drop =>
                    {
                        _customDrops.Add(drop);
                        SaveCustomDrops();
                        // Runs a pass at once so that a drop that is already due opens without
                        // waiting for the timer. The task is not awaited.
                        _ = CheckDropsAsync();
                    },
                    (oldDrop, newDrop) =>
                    {
                        // If the old drop can no longer be found, the edited drop is added instead
                        // of being lost.
                        var index = _customDrops.FindIndex(d => d.Name == oldDrop.Name && d.StartDate == oldDrop.StartDate);
                        if (index >= 0)
                        {
                            _customDrops[index] = newDrop;
                        }
                        else
                        {
                            _customDrops.Add(newDrop);
                        }
                        SaveCustomDrops();
                        _ = CheckDropsAsync();
                    }
                );
                dialog.ShowDialog(_window);
            };

            desktop.MainWindow = _window;
            StartTimer();
            // Queues the first pass on the UI thread instead of waiting a full PollInterval for
            // the first tick.
            _ = Dispatcher.UIThread.InvokeAsync(CheckDropsAsync);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void StartTimer()
    {
        _timer = new DispatcherTimer { Interval = PollInterval };
        // CheckDropsAsync catches its own exceptions, which keeps them inside this async handler.
        _timer.Tick += async (_, _) => await CheckDropsAsync();
        _timer.Start();
    }

    private async Task CheckDropsAsync()
    {
        try
        {
            // A failed fetch must not skip the whole pass, or custom drops would not be
            // checked or launched either.
            List<Drop> remoteDrops;
            string? fetchError = null;
            try
            {
                remoteDrops = await FetchDropsAsync();
            }
            catch (Exception ex)
            {
                remoteDrops = new List<Drop>();
                fetchError = $"Error: {ex.Message}";
            }
            var now = DateTimeOffset.UtcNow;

            // Remove expired custom drops
            var expiredCustoms = _customDrops.Where(d => d.EndDate <= now).ToList();
            // The file is rewritten only when something was removed. Remote drops are not pruned
            // here.
            if (expiredCustoms.Count > 0)
            {
                foreach (var drop in expiredCustoms)
                {
                    _customDrops.Remove(drop);
                }
                SaveCustomDrops();
            }

            // Merge remote drops with custom drops
            var allDrops = remoteDrops.Concat(_customDrops).ToList();
            // Remote drops come first in allDrops, and a tie leaves nextDrop unchanged, so the
            // drop seen first is the one kept.
            Drop? nextDrop = null;

            foreach (var drop in allDrops)
            {
                // Handle active custom drops as "live" for display
                if (drop.IsCustom && now >= drop.StartDate && now <= drop.EndDate)
                {
                    // Custom drops take their live flag from their own start and end times, and
                    // the flag is set on the same objects held in _customDrops.
                    drop.IsLive = true;
                }

                // Track next drop
                if (nextDrop == null)
                {
                    nextDrop = drop;
                }
                else
                {
                    bool dropLaunched = _launched.Contains(LaunchKey(drop));
                    bool nextLaunched = _launched.Contains(LaunchKey(nextDrop));

                    var candidateEarlier = drop.StartDate <= nextDrop.StartDate ? drop : nextDrop;
                    var candidateLater = drop.StartDate <= nextDrop.StartDate ? nextDrop : drop;

                    // When the two drops' time windows overlap, an unopened drop beats an opened
                    // one, and otherwise the earlier start wins. For example, A runs 10:00–12:00
                    // and is already opened, while B runs 11:00–13:00 and is not; they overlap
                    // because 11:00 <= 12:00, so B is shown. Without overlap the earlier start
                    // always wins, so A at 10:00–11:00 beats B at 12:00–13:00.
                    if (candidateLater.StartDate <= candidateEarlier.EndDate)
                    {
                        if (!dropLaunched && nextLaunched)
                        {
                            nextDrop = drop;
                        }
                        else if (dropLaunched && !nextLaunched)
                        {
                            // The current drop, not yet opened, stays.
                        }
                        else if (drop.StartDate < nextDrop.StartDate)
                        {
                            nextDrop = drop;
                        }
                    }
                    else if (drop.StartDate < nextDrop.StartDate)
                    {
                        nextDrop = drop;
                    }
                }

                // Launch check
                if (drop.IsCustom)
                {
                    // Custom drops launch as soon as the start date arrives
                    if (!_launched.Contains(LaunchKey(drop)) && now >= drop.StartDate &&
                        !string.IsNullOrWhiteSpace(drop.AutoLaunchUrl))
                    {
                        // A custom drop with a blank link is never recorded, so it is checked
                        // again on every pass.
                        LaunchBrowser(drop.AutoLaunchUrl);
                        _launched.Add(LaunchKey(drop));
                        // State is saved right after each launch, not at the end of the pass.
                        SaveState();
                        _window?.SetStatus("Status: Browser launched");
                    }
                }
                else
                {
                    // Remote drops launch only once started and live
                    if (!_launched.Contains(drop.Name) && now >= drop.StartDate && drop.IsLive)
                    {
                        // A remote drop is recorded as opened even when it has no link, so it is
                        // not retried. It is keyed by Name alone.
                        if (!string.IsNullOrWhiteSpace(drop.AutoLaunchUrl))
                        {
                            LaunchBrowser(drop.AutoLaunchUrl);
                        }
                        _launched.Add(drop.Name);
                        SaveState();
                        _window?.SetStatus("Status: Browser launched");
                    }
                }
            }

            // With the feed unreachable, the drop shown stays as it was and the error is shown.
            if (fetchError != null)
            {
                _window?.SetStatus(fetchError);
                return;
            }

            if (_window != null)
            {
                // nextDrop is null when neither list has any drops.
                await _window.UpdateNextDrop(nextDrop);
            }

            _window?.SetStatus("Status: Running");
        }
        catch (Exception ex)
        {
            _window?.SetStatus($"Error: {ex.Message}");
        }
    }

    private async Task<List<Drop>> FetchDropsAsync()
    {
        var json = await _http.GetStringAsync(_endpointUrl);
        // Uses the source-generated metadata in AppJsonContext. A JSON null gives an empty list,
        // while an HTTP failure or malformed JSON throws to CheckDropsAsync, which shows the
        // message.
        var drops = JsonSerializer.Deserialize(json, AppJsonContext.Default.ListDrop);
        return drops ?? new List<Drop>();
    }

    /// <summary>
    /// A custom drop's key adds its start time and link to its Name, so two custom drops sharing a
    /// name (such as the default "Custom Drop") each open once.
    /// </summary>
    private static string LaunchKey(Drop drop) =>
        drop.IsCustom ? $"{drop.Name} @ {drop.StartDate.UtcDateTime:O} {drop.AutoLaunchUrl}" : drop.Name;

    private void LaunchBrowser(string url)
    {
        // Only absolute http or https links are opened; anything else returns without any message.
        // The callers still record the drop as launched either way.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        // With UseShellExecute the URL is handed to the operating system, which opens it in the
        // default browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void LoadState()
    {
        // A missing, unreadable or malformed state file is ignored, which leaves _launched empty.
        try
        {
            if (File.Exists(_stateFile))
            {
                var text = File.ReadAllText(_stateFile);
                var items = JsonSerializer.Deserialize(text, AppJsonContext.Default.ListString);
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        _launched.Add(item);
                    }
                }
            }
        }
        catch
        {
        }
    }

    private void SaveState()
    {
        try
        {
            // The whole set is rewritten each time. Write errors are swallowed, so only the
            // in-memory set reflects that launch until the next successful save.
            var data = JsonSerializer.Serialize(_launched, AppJsonContext.Default.HashSetString);
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            File.WriteAllText(_stateFile, data);
        }
        catch
        {
        }
    }

    private void LoadCustomDrops()
    {
        try
        {
            // On any read or parse error, _customDrops keeps its empty initial list.
            if (File.Exists(_customDropsFile))
            {
                var text = File.ReadAllText(_customDropsFile);
                var items = JsonSerializer.Deserialize(text, AppJsonContext.Default.ListDrop);
                if (items != null)
                {
                    _customDrops = items;
                }
            }
        }
        catch
        {
        }
    }

    private void SaveCustomDrops()
    {
        try
        {
            // Writes the full list after each change. Errors are swallowed.
            var data = JsonSerializer.Serialize(_customDrops, AppJsonContext.Default.ListDrop);
            Directory.CreateDirectory(Path.GetDirectoryName(_customDropsFile)!);
            File.WriteAllText(_customDropsFile, data);
        }
        catch
        {
        }
    }

    private void ClearState()
    {
        try
        {
            // Only the record of opened drops is cleared and custom drops are kept, so any drop
            // that has already started opens again on the next pass.
            _launched.Clear();
            if (File.Exists(_stateFile))
            {
                File.Delete(_stateFile);
            }
            _window?.SetStatus("Status: State cleared");
        }
        catch (Exception ex)
        {
            _window?.SetStatus($"Error clearing state: {ex.Message}");
        }
    }
}
