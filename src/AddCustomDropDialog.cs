/*
 * Builds a fixed-width modal form for adding a custom drop or editing one passed in, and checks
 * the entries when Add or Save is clicked. The checks run top to bottom and stop at the first
 * failure, which writes its message into the red label and leaves the window open. When every
 * check passes, a new Drop is built from the trimmed fields and returned as the dialog result
 * through Close, while Cancel closes with null. The two static helpers supply the shared text box
 * and hover-button styling.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Globalization;

namespace ZN_Drops_Launcher
{
    public class AddCustomDropDialog : Window
    {
        /// <summary>
        /// With prefill null the window is in add mode. A non-null prefill switches the title and
        /// confirm label to editing and loads its values, but the prefill object is never changed,
        /// because saving always builds a fresh Drop.
        /// </summary>
        public AddCustomDropDialog(Drop? prefill = null)
        {
            Title = prefill != null ? "Edit Custom Drop" : "Add Custom Drop";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#313248"));

            var root = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };

            root.Children.Add(new TextBlock
            {
                Text = "Note: Custom drops cannot check if a channel is live before launching. The browser will open automatically at the specified start time.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#FFCC88")),
                FontSize = 11,
                Margin = new Avalonia.Thickness(0, 0, 0, 6)
            });

            // Error label
            var errorText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.Parse("#FF6666")),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11
            };

            root.Children.Add(new TextBlock { Text = "Name:", Foreground = Brushes.White, FontSize = 12 });
            var nameBox = MakeTextBox("Drop name (optional)");
            root.Children.Add(nameBox);

            root.Children.Add(new TextBlock { Text = "URL (required):", Foreground = Brushes.White, FontSize = 12, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            var urlBox = MakeTextBox("");
            root.Children.Add(urlBox);

            root.Children.Add(new TextBlock { Text = "Image URL (optional):", Foreground = Brushes.White, FontSize = 12, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            var imageBox = MakeTextBox("https://...image.png");
            root.Children.Add(imageBox);

            root.Children.Add(new TextBlock { Text = "Start Date/Time (local, yyyy-MM-dd HH:mm:ss):", Foreground = Brushes.White, FontSize = 12, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            var startBox = MakeTextBox("");
            root.Children.Add(startBox);

            root.Children.Add(new TextBlock { Text = "End Date/Time (local, yyyy-MM-dd HH:mm:ss):", Foreground = Brushes.White, FontSize = 12, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            var endBox = MakeTextBox("");
            root.Children.Add(endBox);

            // Pre-fill if editing
            if (prefill != null)
            {
                // A blank name is saved as "Custom Drop" below, so that default is shown here as
                // an empty box, and saving it unchanged gives "Custom Drop" again.
                nameBox.Text = prefill.Name == "Custom Drop" ? "" : prefill.Name;
                urlBox.Text = prefill.AutoLaunchUrl;
                imageBox.Text = prefill.Image;
                // Written in the first accepted parse pattern and, like the parse below, formatted
                // with the current culture, so an unchanged value reads back as the same local
                // time.
                startBox.Text = prefill.StartDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                endBox.Text = prefill.EndDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }

            // Created earlier so the confirm handler can write to it, but placed after the fields
            // so messages appear just above the buttons.
            root.Children.Add(errorText);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 6, 0, 0) };

            btns.Children.Add(MakeButton(prefill != null ? "Save" : "Add", () =>
            {
                if (string.IsNullOrWhiteSpace(urlBox.Text))
                {
                    errorText.Text = "URL is required.";
                    return;
                }
                // TryCreate is checked first so the Uri constructor below cannot throw on text
                // that got past the blank check.
                if (!Uri.TryCreate(urlBox.Text, UriKind.Absolute, out _))
                {
                    errorText.Text = "Invalid URL format.";
                    return;
                }
                // Only http and https links are opened at the start time.
                var launchUri = new Uri(urlBox.Text);
                if (launchUri.Scheme != Uri.UriSchemeHttp && launchUri.Scheme != Uri.UriSchemeHttps)
                {
                    errorText.Text = "URL must start with http:// or https://.";
                    return;
                }
                // The image is optional, so only non-blank text is checked, and unlike the launch
                // URL any absolute scheme passes.
                if (!string.IsNullOrWhiteSpace(imageBox.Text) && !Uri.TryCreate(imageBox.Text, UriKind.Absolute, out _))
                {
                    errorText.Text = "Invalid image URL format.";
                    return;
                }

                // Seconds may be left out, and the single-letter patterns also accept an unpadded
                // month, day and hour, so a time typed as 9:05 with no seconds falls to the fourth
                // pattern.
                string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-M-d H:mm:ss", "yyyy-M-d H:mm" };
                // An empty box can give null, which TryParseExact rejects, so it gets the same
                // error as bad text; with DateTimeStyles.None the parsed value has unspecified
                // kind.
                if (!DateTime.TryParseExact(startBox.Text?.Trim(), formats, null, DateTimeStyles.None, out var startLocal))
                {
                    errorText.Text = "Invalid start date/time. Use yyyy-MM-dd HH:mm:ss.";
                    return;
                }
                if (!DateTime.TryParseExact(endBox.Text?.Trim(), formats, null, DateTimeStyles.None, out var endLocal))
                {
                    errorText.Text = "Invalid end date/time. Use yyyy-MM-dd HH:mm:ss.";
                    return;
                }
                // Equal times are rejected too, so every saved drop spans a positive interval.
                if (endLocal <= startLocal)
                {
                    errorText.Text = "End date/time must be after start date/time.";
                    return;
                }

                // Each date gets the local offset for its own moment, so if a daylight-saving
                // change falls between start and end, the two offsets differ.
                var drop = new Drop
                {
                    Name = string.IsNullOrWhiteSpace(nameBox.Text) ? "Custom Drop" : nameBox.Text!.Trim(),
                    AutoLaunchUrl = urlBox.Text!.Trim(),
                    Image = imageBox.Text?.Trim() ?? "",
                    StartDate = new DateTimeOffset(startLocal, TimeZoneInfo.Local.GetUtcOffset(startLocal)),
                    EndDate = new DateTimeOffset(endLocal, TimeZoneInfo.Local.GetUtcOffset(endLocal)),
                    IsCustom = true
                };

                // The new Drop becomes the dialog result; Cancel below returns null instead, which
                // lets the caller tell a confirm from a cancel.
                Close(drop);
            }));

            btns.Children.Add(MakeButton("Cancel", () => Close(null)));

            root.Children.Add(btns);
            Content = root;
        }

        /// <summary>
        /// The watermark is only placeholder text and never becomes the value, so a field showing
        /// it reads as empty.
        /// </summary>
        internal static TextBox MakeTextBox(string watermark) => new()
        {
            Watermark = watermark,
            Background = new SolidColorBrush(Color.Parse("#3D3C5C")),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#5C5A82")),
            BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(8, 6),
            CaretBrush = Brushes.White,
        };

        /// <summary>
        /// The background lightens and the cursor becomes a hand while the pointer is over the
        /// button, and PointerExited restores the starting color; the action runs synchronously on
        /// Click.
        /// </summary>
        internal static Button MakeButton(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                Padding = new Avalonia.Thickness(12, 6),
                Background = new SolidColorBrush(Color.Parse("#4B4A6B")),
                Foreground = Brushes.White,
                BorderBrush = Brushes.Transparent,
                CornerRadius = new Avalonia.CornerRadius(6),
            };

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
    }
}
