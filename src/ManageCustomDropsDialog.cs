/*
 * Lists the custom drops one per row with Edit and Delete buttons, below which are buttons to add
 * a new drop or close the window. Adding and editing open the add dialog modally over this window
 * and act only on a non-null result. Every change first calls the matching callback given by the
 * owner, then updates the stored list and rebuilds the rows with RefreshList. The stored list is
 * the caller's own list object, so these updates show there as well.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZN_Drops_Launcher
{
    public class ManageCustomDropsDialog : Window
    {
        /// <summary>
        /// Held by reference, not copied, and changed in place by add, edit and delete.
        /// </summary>
        private readonly List<Drop> _drops;
        private readonly Action<Drop> _onDelete;
        private readonly Action<Drop> _onAdd;
        private readonly Action<Drop, Drop> _onEdit;
        /// <summary>
        /// Emptied and refilled by each RefreshList call.
        /// </summary>
        private readonly StackPanel _listPanel;

        public ManageCustomDropsDialog(List<Drop> drops, Action<Drop> onDelete, Action<Drop> onAdd, Action<Drop, Drop> onEdit)
        {
            _drops = drops;
            _onDelete = onDelete;
            _onAdd = onAdd;
            _onEdit = onEdit;

            Title = "My Custom Drops";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#313248"));

            var root = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };

            root.Children.Add(new TextBlock
            {
                Text = "My Custom Drops",
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 14,
                Foreground = Brushes.White
            });

            _listPanel = new StackPanel { Spacing = 6 };
            root.Children.Add(_listPanel);
            // Must come after _listPanel is assigned, since RefreshList writes into it.
            RefreshList();

            // Like the add dialog's MakeButton but with colors chosen by the caller and an async
            // action. The Click handler awaits that action so the add dialog can be shown from it.
            Button MakeDialogBtn(string text, string bg, string bgHover, Func<Task> onClick)
            {
                var btn = new Button
                {
                    Content = text,
                    Padding = new Avalonia.Thickness(12, 6),
                    Background = new SolidColorBrush(Color.Parse(bg)),
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    CornerRadius = new Avalonia.CornerRadius(6),
                };
                btn.PointerEntered += (_, _) => { btn.Background = new SolidColorBrush(Color.Parse(bgHover)); btn.Cursor = new Cursor(StandardCursorType.Hand); };
                btn.PointerExited += (_, _) => { btn.Background = new SolidColorBrush(Color.Parse(bg)); btn.Cursor = new Cursor(StandardCursorType.Arrow); };
                btn.Click += async (_, _) => await onClick();
                return btn;
            }

            var bottomRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            bottomRow.Children.Add(MakeDialogBtn("+ Add New Drop", "#3A5C3A", "#4A7A4A", async () =>
            {
                // Passing this as owner makes the dialog modal over this window; the result is
                // null after Cancel or when the window is closed without a result.
                var newDrop = await new AddCustomDropDialog().ShowDialog<Drop?>(this);
                if (newDrop != null)
                {
                    _onAdd(newDrop);
                    _drops.Add(newDrop);
                    RefreshList();
                }
            }));
            // Closes with no result, because each change was already passed to the callbacks when
            // it was made.
            bottomRow.Children.Add(MakeDialogBtn("Close", "#4B4A6B", "#5C5A82", () => { Close(); return Task.CompletedTask; }));

            root.Children.Add(bottomRow);
            Content = root;
        }

        private void RefreshList()
        {
            // The whole list is rebuilt on each call rather than patched, so the rows always match
            // _drops; an empty list shows a placeholder line instead of rows.
            _listPanel.Children.Clear();

            if (_drops.Count == 0)
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = "No custom drops configured.",
                    Foreground = Brushes.Gray,
                    FontStyle = Avalonia.Media.FontStyle.Italic
                });
                return;
            }

            // A copy of the list is walked, and each row's handlers keep a reference to their own
            // drop.
            foreach (var drop in _drops.ToList())
            {
                var row = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(0, 2, 0, 2) };

                var delBtn = new Button
                {
                    Content = "Delete",
                    Padding = new Avalonia.Thickness(8, 4),
                    Background = new SolidColorBrush(Color.Parse("#7A3030")),
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    CornerRadius = new Avalonia.CornerRadius(6),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                delBtn.PointerEntered += (_, _) => { delBtn.Background = new SolidColorBrush(Color.Parse("#993A3A")); delBtn.Cursor = new Cursor(StandardCursorType.Hand); };
                delBtn.PointerExited += (_, _) => { delBtn.Background = new SolidColorBrush(Color.Parse("#7A3030")); delBtn.Cursor = new Cursor(StandardCursorType.Arrow); };

                var editBtn = new Button
                {
                    Content = "Edit",
                    Padding = new Avalonia.Thickness(8, 4),
                    Background = new SolidColorBrush(Color.Parse("#3A5C3A")),
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    CornerRadius = new Avalonia.CornerRadius(6),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 4, 0),
                };
                editBtn.PointerEntered += (_, _) => { editBtn.Background = new SolidColorBrush(Color.Parse("#4A7A4A")); editBtn.Cursor = new Cursor(StandardCursorType.Hand); };
                editBtn.PointerExited += (_, _) => { editBtn.Background = new SolidColorBrush(Color.Parse("#3A5C3A")); editBtn.Cursor = new Cursor(StandardCursorType.Arrow); };

                // Shows the name above the start and end times, converted to local time and
                // printed in the current culture's short "g" format.
                var label = new TextBlock
                {
                    Text = $"{drop.Name}\n{drop.StartDate.ToLocalTime():g} → {drop.EndDate.ToLocalTime():g}",
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 11
                };

                var capturedDrop = drop;
                delBtn.Click += (_, _) =>
                {
                    _onDelete(capturedDrop);
                    _drops.Remove(capturedDrop);
                    RefreshList();
                };

                editBtn.Click += async (_, _) =>
                {
                    var edited = await new AddCustomDropDialog(capturedDrop).ShowDialog<Drop?>(this);
                    if (edited != null)
                    {
                        _onEdit(capturedDrop, edited);
                        // The old drop's index is looked up so the edited copy takes its place and
                        // keeps its position. If the old drop is no longer in the list, the edited
                        // one is appended instead, so a confirmed edit is never lost.
                        var idx = _drops.IndexOf(capturedDrop);
                        if (idx >= 0) _drops[idx] = edited; else _drops.Add(edited);
                        RefreshList();
                    }
                };

                // Docked children are laid out in the order they are added, so Delete takes the
                // far right and Edit sits to its left. The label, added last, fills the remaining
                // width because LastChildFill is true.
                DockPanel.SetDock(delBtn, Avalonia.Controls.Dock.Right);
                DockPanel.SetDock(editBtn, Avalonia.Controls.Dock.Right);
                row.Children.Add(delBtn);
                row.Children.Add(editBtn);
                row.Children.Add(label);
                _listPanel.Children.Add(row);
            }
        }
    }
}
