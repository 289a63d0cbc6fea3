using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;
using ZN_Drops_Launcher;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerTest)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the real App on the headless platform for each test, with a fresh HOME, the feed stand-in
/// (stubs/feed_server.py) behind DROPS_FEED_URL and the browser stand-in (stubs/xdg-open) on PATH.
/// </summary>
public static class TestApp
{
    static readonly string Stubs = FindStubs();
    public static readonly string FeedFolder = Directory.CreateTempSubdirectory("drops-feed").FullName;
    public static readonly int Port = StartFeed();
    public static string Home() => Environment.GetEnvironmentVariable("HOME")!;
    static string BrowserLog => Home("opened-urls.txt");

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("DROPS_FEED_URL", $"http://127.0.0.1:{Port}/feed/drops.json?all_drops=false&al=true");
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        AppBuilder builder = null!;
        // The session sets the app up again for each test: a fresh HOME comes before App is made,
        // and the builder's lifetime is the classic desktop one, as StartWithClassicDesktopLifetime gives it.
        builder = AppBuilder.Configure(() =>
            {
                Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("drops-home").FullName);
                Environment.SetEnvironmentVariable("BROWSER_LOG", BrowserLog);
                typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
                WriteFeed();
                return new App();
            })
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();
        return builder;
    }

    static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    static int StartFeed()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.Copy(Path.Combine(Stubs, "drop.png"), Path.Combine(FeedFolder, "drop.png"));
        var server = Process.Start(new ProcessStartInfo("python3") {
            ArgumentList = { Path.Combine(Stubs, "feed_server.py"), Path.Combine(FeedFolder, "drops.json"), port.ToString() },
            RedirectStandardError = true,
        })!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return port; }
            catch (SocketException) { System.Threading.Thread.Sleep(100); }
        }
        throw new Exception("feed stand-in did not start");
    }

    /// <summary>Writes the feed; each drop is (name, start and end in hours from now, live, url, image).</summary>
    public static void WriteFeed(params (string Name, double Start, double End, bool Live, string Url, string? Image)[] drops) =>
        File.WriteAllText(Path.Combine(FeedFolder, "drops.json"), JsonSerializer.Serialize(drops.Select(d => new Dictionary<string, object?> {
            ["name"] = d.Name,
            ["start_date"] = DateTimeOffset.UtcNow.AddHours(d.Start),
            ["end_date"] = DateTimeOffset.UtcNow.AddHours(d.End),
            ["is_live"] = d.Live,
            ["auto_launch_url"] = d.Url,
            ["image"] = d.Image,
        })));

    public static ClassicDesktopStyleApplicationLifetime Lifetime =>
        (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>The window App made, shown as the lifetime shows it, once its first check is done.</summary>
    public static async Task<MainWindow> Window()
    {
        var window = (MainWindow)Lifetime.MainWindow!;
        window.Show();
        await WaitFor(() => Text(window, "Last updated: ") != "Last updated: --");
        return window;
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    /// <summary>The text of the first text block in the window whose text starts with the prefix.</summary>
    public static string? Text(Window window, string prefix) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(t => t?.StartsWith(prefix) == true);

    public static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(Window window, string text)
    {
        var block = window.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == text);
        var point = block.TranslatePoint(new Point(2, 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>Presses Refresh and waits until the check has shown its result.</summary>
    public static async Task Refresh(MainWindow window)
    {
        Click(window, "Refresh");
        await WaitFor(() => Text(window, "Checking...") == null);
    }

    public static string Home(string file) => Path.Combine(Home(), file);

    public static string[] Opened() => File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : Array.Empty<string>();
}
