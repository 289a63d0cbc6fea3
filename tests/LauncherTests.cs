/*
 * Headless UI tests that start the launcher for real and drive its main window through the TestApp
 * helpers. Each test writes the drops feed that the local server hands out, then gets the window
 * once its first check has finished. It clicks or presses controls and then polls for the result.
 * Results are read from TextBlocks in the window, from the browser log that Opened reads, and from
 * the JSON files the app keeps under the fresh HOME of each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Xunit;
using static TestApp;

/// <summary>
/// Tests run one at a time, each with its own app and HOME, so launch history and custom drops
/// never carry over between tests.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// The URL of the one started live drop; tests compare the browser log against it.
    /// </summary>
    const string LiveUrl = "https://example.org/live";

    [AvaloniaFact]
    public async Task Check_shows_the_next_drop_and_an_unreachable_feed_as_an_error()
    {
        // The drop starts in 2 hours, ends in 5 and is not live, so it is shown as next but not
        // opened.
        WriteFeed(("Soon Drop", 2, 5, false, "https://example.org/soon", null));
        var window = await Window();
        Assert.StartsWith("Soon Drop\nTime: ", Text(window, "Soon Drop"));
        Assert.NotNull(Text(window, "https://example.org/soon"));
        await WaitFor(() => Text(window, "Status: ") == "Status: Running");

        // With the feed file gone, the next check is expected to show an "Error: " line instead of
        // drops.
        File.Delete(Path.Combine(FeedFolder, "drops.json"));
        Click(window, "Refresh");
        await WaitFor(() => Text(window, "Error: ") != null);
    }

    [AvaloniaFact]
    public async Task A_started_live_drop_opens_once()
    {
        // Only the first drop has both started (1 hour ago) and is live: the second has started
        // but is not live, and the third starts in an hour.
        WriteFeed(("Live Drop", -1, 5, true, LiveUrl, null),
                  ("Offline Drop", -1, 5, false, "https://example.org/offline", null),
                  ("Future Drop", 1, 5, true, "https://example.org/future", null));
        var window = await Window();
        await WaitFor(() => Opened().Length == 1);
        Assert.Equal(new[] { LiveUrl }, Opened());
        // Launch history is stored as a JSON array of drop names.
        Assert.Equal("[\"Live Drop\"]", File.ReadAllText(Home("drops-launcher-state.json")));

        await Refresh(window);
        // Waits for any further check; the log still holding one URL shows the history blocks a
        // second opening.
        await Task.Delay(500);
        Assert.Equal(new[] { LiveUrl }, Opened());
    }

    [AvaloniaFact]
    public async Task Custom_drops_are_checked_added_edited_deleted_opened_and_expired()
    {
        WriteFeed();
        var window = await Window();
        var customFile = Home("drops-launcher-custom.json");
        // Turns an hour offset from now into the local-time text that the date/time boxes take.
        string Local(double hours) => DateTime.Now.AddHours(hours).ToString("yyyy-MM-dd HH:mm:ss");
        Press(window, "Custom Drops ›");
        var manage = window.OwnedWindows.Single();

        // Opens the add or edit dialog from the manage window and fills boxes 0, 1, 3 and 4,
        // leaving box 2 as it is. It returns the dialog so the caller can read validation messages
        // while the dialog stays open.
        async Task<Window> Fill(string button, string name, string url, double start, double end)
        {
            Click(manage, button);
            await WaitFor(() => manage.OwnedWindows.Count == 1);
            var dialog = manage.OwnedWindows.Single();
            var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToArray();
            boxes[0].Text = name;
            boxes[1].Text = url;
            boxes[3].Text = Local(start);
            boxes[4].Text = Local(end);
            Click(dialog, button == "Edit" ? "Save" : "Add");
            return dialog;
        }

        // An empty URL is refused, and the dialog stays open with a message.
        var refused = await Fill("+ Add New Drop", "Mine", "", 1, 2);
        Assert.NotNull(Text(refused, "URL is required."));
        refused.GetLogicalDescendants().OfType<TextBox>().ElementAt(1).Text = "https://example.org/mine";
        // End at 0.5 hours is before the start at 1 hour, so this is refused too, and no custom
        // file has been written yet.
        refused.GetLogicalDescendants().OfType<TextBox>().ElementAt(4).Text = Local(0.5);
        Click(refused, "Add");
        Assert.NotNull(Text(refused, "End date/time must be after start date/time."));
        Assert.False(File.Exists(customFile));
        Click(refused, "Cancel");
        await WaitFor(() => manage.OwnedWindows.Count == 0);

        await Fill("+ Add New Drop", "Mine", "https://example.org/mine", 1, 2);
        await WaitFor(() => File.Exists(customFile) && File.ReadAllText(customFile).Contains("\"Mine\""));
        Assert.Empty(Opened());

        // Moving the start to 6 minutes ago makes the drop current, so it is expected to open, and
        // the edit replaces the old name.
        await Fill("Edit", "Mine Now", "https://example.org/mine", -0.1, 2);
        await WaitFor(() => Opened().Contains("https://example.org/mine"));
        Assert.Contains("\"Mine Now\"", File.ReadAllText(customFile));
        Assert.DoesNotContain("\"Mine\"", File.ReadAllText(customFile));

        Click(manage, "Delete");
        await WaitFor(() => File.ReadAllText(customFile) == "[]");

        // A drop that ended an hour ago is expected to be removed from the file and never opened;
        // with an empty feed the window then has nothing upcoming.
        await Fill("+ Add New Drop", "Ended", "https://example.org/ended", -2, -1);
        await WaitFor(() => Text(window, "No upcoming drops") != null);
        Assert.Equal("[]", File.ReadAllText(customFile));
        Assert.DoesNotContain("https://example.org/ended", Opened());

        File.Delete(Path.Combine(FeedFolder, "drops.json"));
        // Even with no feed file, both started custom drops must open although their names are
        // both empty.
        await Fill("+ Add New Drop", "", "https://example.org/first", -0.2, 2);
        await Fill("+ Add New Drop", "", "https://example.org/second", -0.1, 2);
        await WaitFor(() => Opened().Contains("https://example.org/first") && Opened().Contains("https://example.org/second"));
    }

    [AvaloniaFact]
    public async Task Test_opens_the_example_stream()
    {
        WriteFeed();
        var window = await Window();
        Click(window, "Test");
        await WaitFor(() => Opened().SequenceEqual(new[] { "https://www.twitch.tv/example_streamer" }));
    }

    [AvaloniaFact]
    public async Task Clear_launch_history_lets_a_live_drop_open_again()
    {
        WriteFeed(("Live Drop", -1, 5, true, LiveUrl, null));
        var window = await Window();
        await WaitFor(() => Opened().Length == 1);

        // This is a clickable TextBlock, not a Button, so it gets a real mouse press.
        Press(window, "Clear Launch History");
        Assert.False(File.Exists(Home("drops-launcher-state.json")));
        await Refresh(window);
        await WaitFor(() => Opened().Length == 2);
    }

    [AvaloniaFact]
    public void Hide_and_close_keep_the_program_running_and_exit_ends_it()
    {
        // No await here: Exit shuts the dispatcher down, which a test that still waits on it can't outlive.
        var window = Lifetime.MainWindow!;
        window.Show();
        var exited = false;
        Lifetime.Exit += (_, _) => exited = true;

        Click(window, "Hide");
        Assert.False(window.IsVisible);
        window.Show();
        // Closing only hides the window; the Exit event has not fired.
        window.Close();
        Assert.False(window.IsVisible);
        Assert.False(exited);

        Click(window, "Exit");
        Assert.True(exited);
    }

    [AvaloniaFact]
    public async Task Next_drop_prefers_one_not_yet_opened_when_they_overlap_else_the_earlier_start()
    {
        // Opened Drop runs until 48 hours from now. Overlapping Drop starts at 24 hours, inside
        // that span, and wins because the first drop was already opened.
        WriteFeed(("Opened Drop", -1, 48, true, LiveUrl, null),
                  ("Overlapping Drop", 24, 30, false, "https://example.org/overlap", null));
        var window = await Window();
        Assert.NotNull(Text(window, "Overlapping Drop"));

        // No overlap here, so Earlier Drop (24 hours) is shown although it is listed after Later
        // Drop (48 hours).
        WriteFeed(("Later Drop", 48, 50, false, "https://example.org/later", null),
                  ("Earlier Drop", 24, 26, false, "https://example.org/earlier", null));
        await Refresh(window);
        Assert.NotNull(Text(window, "Earlier Drop"));
    }

    [AvaloniaFact]
    public async Task The_drop_image_shows_and_a_failed_one_is_cleared()
    {
        // The image comes from the local feed server; the check waits for the decoded bitmap, 64
        // pixels wide.
        WriteFeed(("Pictured Drop", 2, 5, false, "https://example.org/pic", $"http://127.0.0.1:{Port}/drop.png"));
        var window = await Window();
        var image = window.GetLogicalDescendants().OfType<Image>().Single();
        await WaitFor(() => image.Source is Bitmap { PixelSize.Width: 64 });

        // A missing image clears the Image source while the drop's text stays.
        WriteFeed(("Pictured Drop", 2, 5, false, "https://example.org/pic", $"http://127.0.0.1:{Port}/missing.png"));
        await Refresh(window);
        await WaitFor(() => image.Source == null);
        Assert.NotNull(Text(window, "Pictured Drop\nTime: "));
    }
}
