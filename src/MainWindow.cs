/*
 * Builds a fixed-width window that shows the next drop's name, countdown, optional link and image,
 * with buttons and links that only raise events for a subscriber to act on. Apart from downloading
 * the drop image, the window does no work itself. Results come back through UpdateNextDrop and
 * SetStatus, which marshal onto the UI thread so background code can call them. Closing is
 * cancelled and turned into Hide, and a tray icon brings the window back. The process therefore
 * keeps running until something handles ExitRequested.
 */
using Avalonia;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZN_Drops_Launcher
{
    /// <summary>
    /// Holds the display controls as fields so UpdateNextDrop and SetStatus can rewrite them after
    /// construction; everything else is wired up once in the constructor.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Declared as Func&lt;Task&gt; rather than Action so the Refresh handler can await the
        /// subscriber's check before its click handler completes.
        /// </summary>
        public event Func<Task>? CheckNowRequested;
        public event Action? TestLaunchRequested;
        public event Action? ClearStateRequested;
        public event Action? ExitRequested;
        public event Action? ManageCustomDropsRequested;

        /// <summary>
        /// Used only to download drop images in UpdateNextDrop and lives as long as the window.
        /// </summary>
        private readonly HttpClient _http = new();
        private readonly Image _dropImage;
        private readonly TextBlock _headerText;
        private readonly TextBlock _nextDropText;
        private readonly TextBlock _urlBlock;
        private readonly TextBlock _statusText;
        private readonly TextBlock _lastUpdatedText;
        private readonly TextBlock _footerText;
        private readonly Button _checkButton;

        public MainWindow()
        {
            Title = "VELBELIO Drops Launcher (v1.0.0)";
            Width = 320;
            // Width is pinned at 320 while height follows the stacked content, so lines that wrap
            // or an added image grow the window downward.
            SizeToContent = SizeToContent.Height;
            CanResize = false;

            Icon = LoadIcon();

            Background = new SolidColorBrush(Color.Parse("#313248"));

            var root = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            _headerText = new TextBlock
            {
                Text = "Next Drop:",
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                FontSize = 16
            };
            root.Children.Add(_headerText);

            _dropImage = new Image
            {
                Stretch = Stretch.Uniform,
                MaxHeight = 128,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // Each update decodes a new bitmap, so the one it replaces is disposed to free its memory.
            _dropImage.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property of the image, so only Source changes
                // may dispose the previous value.
                if (e.Property == Image.SourceProperty)
                    (e.OldValue as IDisposable)?.Dispose();
            };
            // Index 1 places the image directly under the header, which is the only child added so
            // far.
            root.Children.Insert(1, _dropImage);

            _nextDropText = new TextBlock
            {
                Text = "Checking...",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White
            };
            root.Children.Add(_nextDropText);

            _urlBlock = new TextBlock
            {
                Text = "",
                Cursor = new Cursor(StandardCursorType.Hand),
                Foreground = Brushes.LightBlue,
                TextDecorations = TextDecorations.Underline,
                Margin = new Thickness(0, 4, 0, 0)
            };
            _urlBlock.PointerPressed += (_, _) =>
            {
                // Only an absolute http or https address is opened; empty text, relative paths and
                // other schemes are ignored on click.
                if (!string.IsNullOrWhiteSpace(_urlBlock.Text)
                    && Uri.TryCreate(_urlBlock.Text.Trim(), UriKind.Absolute, out var linkUri)
                    && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                {
                    // UseShellExecute hands the address to the operating system's default handler;
                    // any failure to start it is swallowed so a bad link cannot crash the UI.
                    try { Process.Start(new ProcessStartInfo { FileName = linkUri.AbsoluteUri, UseShellExecute = true }); }
                    catch { }
                }
            };
            root.Children.Add(_urlBlock);

            _statusText = new TextBlock
            {
                Text = "Status: Running",
                FontStyle = FontStyle.Italic,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            };
            root.Children.Add(_statusText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Local factory that gives every button the same colours, hover highlight and hand
            // cursor, and forwards Click to the supplied action.
            Button CreateButton(string text, Action onClick)
            {
                var btn = new Button
                {
                    Content = text,
                    Padding = new Thickness(12, 6),
                    Background = new SolidColorBrush(Color.Parse("#4B4A6B")),
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    CornerRadius = new CornerRadius(6)
                };

                // Each enter or exit creates a new brush, switching between the lighter hover
                // colour and the base colour.
                btn.PointerEntered += (_, _) =>
                {
                    btn.Background = new SolidColorBrush(Color.Parse("#5C5A82"));
                    btn.Cursor = new Cursor(StandardCursorType.Hand);
                };

                btn.PointerExited += (_, _) =>
                {
                    btn.Background = new SolidColorBrush(Color.Parse("#4B4A6B"));
                    btn.Cursor = new Cursor(StandardCursorType.Arrow);
                };

                btn.Click += (_, _) => onClick();
                return btn;
            }

            // The labels are reset before awaiting so the user sees immediate feedback; if nothing
            // subscribes to CheckNowRequested they stay at "Checking..." until UpdateNextDrop is
            // called from elsewhere.
            _checkButton = CreateButton("Refresh", async () =>
            {
                _nextDropText.Text = "Checking...";
                _urlBlock.Text = "";
                _statusText.Text = "Status: Fetching drops...";
                if (CheckNowRequested != null)
                    await CheckNowRequested();
            });

            buttonPanel.Children.Add(CreateButton("Test", () => TestLaunchRequested?.Invoke()));
            buttonPanel.Children.Add(_checkButton);
            // Hide only removes the window from view; the tray icon's Show Window item or a click
            // on the icon restores it.
            buttonPanel.Children.Add(CreateButton("Hide", () => Hide()));
            buttonPanel.Children.Add(CreateButton("Exit", () => ExitRequested?.Invoke()));

            root.Children.Add(buttonPanel);

            // With LastChildFill off, the right-docked link keeps its own width and sits at the
            // right edge instead of stretching across the panel.
            var customDockPanel = new DockPanel { LastChildFill = false };
            var customDropsLink = new TextBlock
            {
                Text = "Custom Drops ›",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#7A7AAA")),
                TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            DockPanel.SetDock(customDropsLink, Dock.Right);
            customDropsLink.PointerPressed += (_, _) => ManageCustomDropsRequested?.Invoke();
            customDropsLink.PointerEntered += (_, _) => customDropsLink.Foreground = new SolidColorBrush(Color.Parse("#AAAACC"));
            customDropsLink.PointerExited += (_, _) => customDropsLink.Foreground = new SolidColorBrush(Color.Parse("#7A7AAA"));
            customDockPanel.Children.Add(customDropsLink);
            root.Children.Add(customDockPanel);

            _lastUpdatedText = new TextBlock
            {
                Text = "Last updated: --",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#CCCCCC"))
            };
            root.Children.Add(_lastUpdatedText);

            var clearStateText = new TextBlock
            {
                Text = "Clear Launch History",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#595959")),
                TextDecorations = TextDecorations.Underline,
                Margin = new Thickness(0, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            clearStateText.PointerPressed += (_, _) => ClearStateRequested?.Invoke();
            clearStateText.PointerEntered += (_, _) => clearStateText.Foreground = new SolidColorBrush(Color.Parse("#FF8888"));
            clearStateText.PointerExited += (_, _) => clearStateText.Foreground = new SolidColorBrush(Color.Parse("#595959"));
            root.Children.Add(clearStateText);

            _footerText = new TextBlock
            {
                Text = "© 2026 | Sam Sample (Sample Studio)",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#888888")),
                Margin = new Thickness(0, 4, 0, 0)
            };
            root.Children.Add(_footerText);

            Content = root;

            // The tray icon is set up once per window, so the process stays reachable when the
            // window is hidden.
            SetupTrayIcon(this);

            Closing += (sender, e) =>
            {
                // Cancelling the close keeps the window object alive for the tray to show again;
                // ExitRequested is the path to actually leave.
                e.Cancel = true;
                Hide();
            };
        }

        private void SetupTrayIcon(MainWindow window)
        {
            var trayIcon = new TrayIcon
            {
                Icon = LoadIcon(),
                ToolTipText = "VELBELIO Drops Launcher",
                IsVisible = true
            };

            var menu = new NativeMenu();

            var showItem = new NativeMenuItem("Show Window");
            showItem.Click += (_, _) => ShowWindow(window);

            var exitItem = new NativeMenuItem("Exit");
            exitItem.Click += (_, _) => ExitRequested?.Invoke();

            menu.Add(showItem);
            menu.Add(exitItem);

            trayIcon.Menu = menu;
            trayIcon.Clicked += (_, _) => ShowWindow(window);
        }

        /// <summary>
        /// Both tray actions route here, and the body is queued on the UI thread with Post, so the
        /// caller does not wait for it.
        /// </summary>
        private void ShowWindow(MainWindow window)
        {
            Dispatcher.UIThread.Post(() =>
            {
                window.Show();
                window.WindowState = WindowState.Normal;
                // Setting Topmost on and then off raises the window above others once without
                // leaving it pinned on top.
                window.Topmost = true;
                window.Activate();
                window.Focus();
                window.Topmost = false;
            });
        }

        /// <summary>
        /// Updates the text first and then fetches the image, so name and countdown appear even
        /// while a slow download is still running.
        /// </summary>
        public async Task UpdateNextDrop(Drop? nextDrop)
        {
            // Captured before any dispatch, so the stamp reflects when the update began, not when
            // the image finished loading.
            string timeText = $"Last updated: {DateTime.Now:T}";

            // With no drop, the header, text, link and image are cleared, but the status line is
            // left unchanged.
            if (nextDrop == null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _headerText.Text = "Next Drop:";
                    _nextDropText.Text = "No upcoming drops";
                    _urlBlock.Text = "";
                    _dropImage.Source = null;
                    _lastUpdatedText.Text = timeText;
                });
                return;
            }

            var startLocal = nextDrop.StartDate.ToLocalTime();

            string dropText = $"{nextDrop.Name}";

            var timeRemaining = startLocal - DateTimeOffset.Now;
            // Negative remaining time clamps to 0, and the int cast truncates, so with 30 seconds
            // left TotalMinutes is 0.5, giving 0, and the drop is treated as started.
            var totalMinutes = (int)Math.Max(0, timeRemaining.TotalMinutes);

            // Once the start time has passed, IsLive decides between the active and waiting
            // messages; no countdown is shown.
            if (totalMinutes <= 0)
            {
                if (nextDrop.IsLive)
                {
                    dropText += $"\nTime: ACTIVE";
                }
                else
                {
                    dropText += $"\nTime: waiting for channel to be live...";
                }
            }
            else
            {
                // Days come from the total while hours and minutes are components: for 1 day 3 h 5
                // min the parts are "1d 3h 5m"; 2 h 0 min gives "2h 0m"; 45 min gives "45m".
                var totalDays = (int)timeRemaining.TotalDays;
                var hours = timeRemaining.Hours;
                var minutes = timeRemaining.Minutes;

                var parts = new List<string>();
                if (totalDays > 0) parts.Add($"{totalDays}d");
                if (hours > 0 || totalDays > 0) parts.Add($"{hours}h");
                parts.Add($"{minutes}m");

                var durationStr = string.Join(" ", parts);
                dropText += $"\nTime: {startLocal:g} ({durationStr})";
            }

            // A blank or whitespace URL becomes empty text, so the link block shows nothing and
            // its click handler ignores it.
            string urlText = string.IsNullOrWhiteSpace(nextDrop.AutoLaunchUrl) ? "" : nextDrop.AutoLaunchUrl;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // IsCustom picks between the two headers, replacing the generic "Next Drop:" used
                // for the empty case.
                _headerText.Text = nextDrop.IsCustom ? "Next Custom Drop:" : "Next Phasmo Drop:";
                _nextDropText.Text = dropText;
                _urlBlock.Text = urlText;
                _statusText.Text = "Status: Running";
                _lastUpdatedText.Text = timeText;
            });

            if (!string.IsNullOrWhiteSpace(nextDrop.Image))
            {
                try
                {
                    var imageBytes = await _http.GetByteArrayAsync(nextDrop.Image);
                    using var memStream = new MemoryStream(imageBytes);
                    // The bitmap is decoded from the in-memory copy before the stream is disposed
                    // at the end of the try block.
                    var bitmap = new Bitmap(memStream);

                    // Assigning Source triggers the constructor's PropertyChanged handler, which
                    // disposes the previously shown bitmap.
                    await Dispatcher.UIThread.InvokeAsync(() => _dropImage.Source = bitmap);
                }
                catch (Exception ex)
                {
                    _ = ex;
                    // A failed download or decode clears the image and overwrites the "Status:
                    // Running" set just above.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _dropImage.Source = null;
                        _statusText.Text = "Error loading image";
                    });
                }
            }
            else
            {
                // A drop without an image URL clears any image left over from an earlier drop.
                await Dispatcher.UIThread.InvokeAsync(() => _dropImage.Source = null);
            }
        }

        public void SetStatus(string text)
        {
            // Post queues the change on the UI thread and returns at once, so this can be called
            // from any thread without awaiting.
            Dispatcher.UIThread.Post(() => _statusText.Text = text);
        }

        private WindowIcon LoadIcon()
        {
            var assembly = typeof(MainWindow).Assembly;
            var resourceName = "VELBELIO-Drops-Launcher.znlogo.ico";
            // The resource name is looked up exactly, including its prefix.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            // A missing resource throws with every available resource name listed; because the
            // constructor and tray setup both call this, the window cannot be built without it.
            if (stream == null)
            {
                var all = string.Join(", ", assembly.GetManifestResourceNames());
                throw new Exception($"Embedded resource '{resourceName}' not found. Available: {all}");
            }
            return new WindowIcon(stream);
        }
    }
}
