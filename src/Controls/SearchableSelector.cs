/*
 * A generic pick-from-list control. An Entry filters the configured items case-insensitively into
 * an inline CollectionView of suggestions, and choosing a suggestion sets SelectedItem, rewrites
 * the entry text and raises SelectionChanged. When UsePopupOnWindows is on, the content becomes a
 * tap-to-open field instead. That field pushes a modal picker page and awaits the page's result
 * task before selecting. The _updatingText flag is set around most programmatic writes to the
 * entry, so Search_TextChanged can tell them apart from typing. Until Configure is called, the
 * item list is empty and display falls back to ToString.
 */
using System.Collections.ObjectModel;

namespace VEHICLELOGAPP;

public sealed class SearchableSelector<T> : ContentView
{
    /// <summary>
    /// The entry is both the search box and, after a selection, the display of the selected item's
    /// text; Value reads it directly when custom values are allowed.
    /// </summary>
    private readonly Entry _search = new()
    {
        Placeholder = "Type to search",
        Margin = 0
    };

    /// <summary>
    /// Shown in place of the entry in Windows popup mode; UpdateWindowsPopupText copies the entry
    /// text, or the placeholder when blank, into it.
    /// </summary>
    private readonly Label _windowsPopupLabel = new()
    {
        FontSize = 16,
        TextColor = Color.FromArgb("#172033"),
        LineBreakMode = LineBreakMode.TailTruncation,
        VerticalTextAlignment = TextAlignment.Center
    };

    /// <summary>
    /// Starts hidden with zero height so it takes no space until ShowList sizes it; its ItemsSource
    /// is set to _filtered in the constructor.
    /// </summary>
    private readonly CollectionView _list = new()
    {
        IsVisible = false,
        HeightRequest = 0,
        ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 0 },
        ItemTemplate = new DataTemplate(() =>
        {
            Label label = new()
            {
                Padding = new Thickness(12, 10),
                FontSize = 14,
                TextColor = Color.FromArgb("#172033")
            };
            // Each item is a DisplayOption, so the label binds to the display text computed when
            // Filter ran, not to the item itself.
            label.SetBinding(Label.TextProperty, nameof(DisplayOption.Text));
            return label;
        })
    };

    /// <summary>
    /// Cleared and refilled in place by Filter rather than replaced, so the CollectionView keeps
    /// the same ItemsSource.
    /// </summary>
    private readonly ObservableCollection<DisplayOption> _filtered = [];
    private IEnumerable<T> _items = [];
    /// <summary>
    /// Used until Configure supplies a display function; a null item shows as an empty string.
    /// </summary>
    private Func<T, string> _display = x => x?.ToString() ?? "";
    /// <summary>
    /// True while code writes _search.Text; TextChanged is raised during that assignment, so the
    /// handlers see the flag set and skip uppercasing, clearing the selection and reopening the
    /// list.
    /// </summary>
    private bool _updatingText;
    private readonly bool _forceUppercase;
    private readonly bool _includeAll;
    private readonly bool _allowCustomValue;
    /// <summary>
    /// Stops a second modal picker from being pushed while one is still awaiting a result.
    /// </summary>
    private bool _popupOpen;
    private bool _usePopupOnAndroid;
    private bool _usePopupOnWindows;
    private bool _useWindowsButtonRows;

    public SearchableSelector(string placeholder, bool forceUppercase = true, bool includeAll = false, bool allowCustomValue = false)
    {
        _search.Placeholder = placeholder;
        _forceUppercase = forceUppercase;
        _includeAll = includeAll;
        _allowCustomValue = allowCustomValue;
        _search.TextChanged += Search_TextChanged;
        _search.Focused += delegate { ShowList(); };
        _search.Unfocused += delegate
        {
            // The list is hidden 150 ms after focus leaves the entry rather than at once, since
            // focus may leave as a suggestion is being tapped.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () =>
            {
                HideList();

                // Text is only checked against the selection when ClearInvalidTextOnUnfocus is on,
                // which it is not by default.
                if (!ClearInvalidTextOnUnfocus || _updatingText)
                {
                    return;
                }

                string enteredText = _search.Text?.Trim() ?? "";
                string selectedText = SelectedItem == null ? "" : _display(SelectedItem);

                // Example: with "FORD" selected, leaving "ford" keeps the selection because case
                // is ignored, while leaving "FOR" calls Select(default), which resets the
                // selection, empties the text for reference types and raises SelectionChanged.
                // Blank text is left alone.
                if (!string.IsNullOrWhiteSpace(enteredText) && !enteredText.Equals(selectedText, StringComparison.OrdinalIgnoreCase))
                {
                    Select(default!);
                }
            });
        };

        _list.SelectionChanged += List_SelectionChanged;
        _list.ItemsSource = _filtered;
        Content = BuildSearchContent();
    }

    public T SelectedItem { get; private set; } = default!;
    /// <summary>
    /// With custom values allowed, this is the trimmed typed text even if it matches no item;
    /// otherwise it is the selected item's display text, or null when nothing is selected.
    /// </summary>
    public string? Value => _allowCustomValue ? _search.Text?.Trim() : SelectedItem != null ? _display(SelectedItem) : null;
    public event Action<T>? SelectionChanged;
    public bool ClearInvalidTextOnUnfocus { get; set; } = false;

    public bool UsePopupOnAndroid
    {
        get => _usePopupOnAndroid;
        set => _usePopupOnAndroid = value;
    }

    /// <summary>
    /// Each set rebuilds Content. Turning it on hides the inline list and swaps the entry for the
    /// tap field, and the entry keeps holding the text. Turning it off builds a new stack around
    /// the same entry and list.
    /// </summary>
    public bool UsePopupOnWindows
    {
        get => _usePopupOnWindows;
        set
        {
            _usePopupOnWindows = value;
            if (value)
            {
                HideList();
                Content = BuildWindowsPopupField();
            }
            else
            {
                Content = BuildSearchContent();
            }
        }
    }

    /// <summary>
    /// Passed to the picker page to choose plain buttons over bordered rows with a tick.
    /// </summary>
    public bool UseWindowsButtonRows
    {
        get => _useWindowsButtonRows;
        set => _useWindowsButtonRows = value;
    }

    public int MaxLength
    {
        get => _search.MaxLength;
        set => _search.MaxLength = value;
    }

    /// <summary>
    /// The items sequence is kept as given and enumerated again on every filter and popup, then
    /// refiltered at once with the current text.
    /// </summary>
    public void Configure(IEnumerable<T> items, Func<T, string> display)
    {
        _items = items;
        _display = display;
        Filter();
    }

    /// <summary>
    /// Raises SelectionChanged even when the item is already selected. For a value-type T, default
    /// is not null, so its display text is written instead of an empty string.
    /// </summary>
    public void Select(T item)
    {
        SelectedItem = item;
        _updatingText = true;
        _search.Text = item == null ? "" : _display(item);
        _updatingText = false;
        UpdateWindowsPopupText();
        HideList();
        SelectionChanged?.Invoke(item!);
    }

    /// <summary>
    /// Writes without setting the flag, so Search_TextChanged treats this like typing: it
    /// uppercases, clears the selection if blank, refilters and shows the list if the entry is
    /// focused.
    /// </summary>
    public void ApplySearch(string text)
    {
        _search.Text = text;
    }

    /// <summary>
    /// Empties the text but keeps SelectedItem and raises no event, so Value still returns the old
    /// selection's text when custom values are off.
    /// </summary>
    public void ClearSearchText()
    {
        _updatingText = true;
        _search.Text = "";
        _updatingText = false;
        UpdateWindowsPopupText();
        HideList();
    }

    /// <summary>
    /// Resets both the selection and the text without raising SelectionChanged.
    /// </summary>
    public void ClearSelectionSilently()
    {
        SelectedItem = default!;
        _updatingText = true;
        _search.Text = "";
        _updatingText = false;
        UpdateWindowsPopupText();
        HideList();
    }

    private void ShowList()
    {
        // In popup mode the inline list stays hidden and the modal is started without awaiting it.
        if (UsePopupOnWindows)
        {
            HideList();
            _ = ShowWindowsPopupAsync();
            return;
        }

        Filter();
        // The list is shown only when at least one suggestion matches.
        _list.IsVisible = _filtered.Count > 0;
        _list.HeightRequest = _list.IsVisible ? SuggestionHeight(_filtered.Count) : 0;
    }

    private void HideList()
    {
        _list.IsVisible = false;
        _list.HeightRequest = 0;
    }

    /// <summary>
    /// The height is a constant 160 for any count, so longer lists scroll inside it.
    /// </summary>
    private static double SuggestionHeight(int count) => 160;

    private void Filter()
    {
        // Filtering uses the trimmed entry text, so leading or trailing spaces do not narrow the
        // results.
        string search = _search.Text?.Trim() ?? "";

        _filtered.Clear();

        // "All" is offered when the query is a substring of it, such as empty, "A" or "LL";
        // choosing it selects default.
        if (_includeAll && "All".Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            _filtered.Add(new DisplayOption(default!, "All"));
        }

        // An empty query matches every item. Results keep source order and stop at 50, so typing
        // narrows which items are reachable.
        foreach (T item in _items
            .Where(item => string.IsNullOrWhiteSpace(search) || _display(item).Contains(search, StringComparison.OrdinalIgnoreCase))
            .Take(50))
        {
            _filtered.Add(new DisplayOption(item, _display(item)));
        }
    }

    private VerticalStackLayout BuildSearchContent()
    {
        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                _search,
                _list
            }
        };
    }

    /// <summary>
    /// Builds a tappable field: the text label and a chevron in one row, with a one-pixel underline
    /// spanning both columns. Tapping calls ShowList, which opens the modal.
    /// </summary>
    private View BuildWindowsPopupField()
    {
        Label chevron = new()
        {
            Text = "v",
            FontSize = 14,
            TextColor = Color.FromArgb("#64748B"),
            WidthRequest = 26,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

        Grid field = new()
        {
            HeightRequest = 46,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = 1 }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        BoxView underline = new()
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#7A7A7A")
        };

        field.Add(_windowsPopupLabel, 0, 0);
        field.Add(chevron, 1, 0);
        field.Add(underline, 0, 1);
        Grid.SetColumnSpan(underline, 2);
        field.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(ShowList)
        });

        // The label reflects the current text as soon as the mode is enabled.
        UpdateWindowsPopupText();
        return field;
    }

    private void UpdateWindowsPopupText()
    {
        string text = _search.Text?.Trim() ?? "";
        _windowsPopupLabel.Text = string.IsNullOrWhiteSpace(text) ? _search.Placeholder : text;
        // Placeholder text is drawn in a lighter color than entered text.
        _windowsPopupLabel.TextColor = string.IsNullOrWhiteSpace(text)
            ? Color.FromArgb("#94A3B8")
            : Color.FromArgb("#172033");
    }

    private async Task ShowWindowsPopupAsync()
    {
        // _popupOpen is reset in the finally block, which also covers the early return when there
        // are no items.
        if (_popupOpen)
        {
            return;
        }

        _popupOpen = true;

        try
        {
            _search.Unfocus();

            // Options come from all items, not the current filter, and include no "All" entry.
            List<PopupOption<T>> options = _items
                .Select(item => new PopupOption<T>(item, _display(item)))
                .ToList();

            if (options.Count == 0)
            {
                return;
            }

            WindowsOptionPickerPage page = new(_search.Placeholder ?? "Select", options, SelectedItem, UseWindowsButtonRows);
            // The page is pushed on the main thread without animation.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Shell.Current.Navigation.PushModalAsync(page, false);
            });

            // Completes when a row is chosen, Cancel is pressed or the back button is used; a null
            // result leaves the selection unchanged.
            PopupOption<T>? selected = await page.Result;

            if (selected != null)
            {
                // PopupOption<T> is used as a nullable value here, so the first .Value unwraps it
                // and the second is the item.
                Select(selected.Value.Value);
            }
        }
        finally
        {
            _popupOpen = false;
        }
    }

    /// <summary>
    /// Sets the selection directly rather than through Select. Clearing _list.SelectedItem
    /// afterwards lets the same row be picked again. That clearing re-enters this handler with an
    /// empty selection, which the first check ignores.
    /// </summary>
    private void List_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not DisplayOption option)
        {
            return;
        }

        SelectedItem = option.Value;
        _updatingText = true;
        _search.Text = option.Text;
        _updatingText = false;
        HideList();
        _list.SelectedItem = null;
        _search.Unfocus();
        SelectionChanged?.Invoke(SelectedItem);
    }

    /// <summary>
    /// Order matters here. Uppercasing rewrites the text first; the nested TextChanged runs with
    /// the flag set and only refilters. The outer call then checks for a cleared selection, filters
    /// and shows the list. Example: typing "ab" becomes "AB" and filters on "AB".
    /// </summary>
    private void Search_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_forceUppercase && !_updatingText)
        {
            string upper = (_search.Text ?? "").ToUpperInvariant();

            if (_search.Text != upper)
            {
                _updatingText = true;
                _search.Text = upper;
                _updatingText = false;
            }
        }

        // Example: erasing a selected item's text by hand resets SelectedItem and raises
        // SelectionChanged with default; programmatic clears skip this.
        if (!_updatingText && string.IsNullOrWhiteSpace(_search.Text) && SelectedItem != null)
        {
            SelectedItem = default!;
            SelectionChanged?.Invoke(SelectedItem);
        }

        Filter();

        // The list opens only while the entry has focus, so ApplySearch on an unfocused entry does
        // not show suggestions.
        if (!_updatingText && _search.IsFocused)
        {
            ShowList();
        }
    }

    private sealed record DisplayOption(T Value, string Text);

    /// <summary>
    /// A modal picker whose outcome is delivered through a TaskCompletionSource. Every exit uses
    /// TrySetResult, so the first of choose, Cancel or back wins and later attempts are ignored.
    /// </summary>
    private sealed class WindowsOptionPickerPage : ContentPage
    {
        private readonly TaskCompletionSource<PopupOption<T>?> _result = new();

        public Task<PopupOption<T>?> Result => _result.Task;

        public WindowsOptionPickerPage(string title, IReadOnlyList<PopupOption<T>> options, T selectedItem, bool useButtonRows)
        {
            BackgroundColor = Color.FromArgb("#667C8798");
            Padding = new Thickness(26);

            Label header = new()
            {
                Text = title,
                FontFamily = "OpenSansSemibold",
                FontSize = 20,
                TextColor = Color.FromArgb("#172033")
            };

            Entry search = UiKit.Entry("Search and select");
            VerticalStackLayout rows = new() { Spacing = 8 };
            ScrollView scroll = new()
            {
                Content = rows,
                MaximumHeightRequest = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Never
            };

            // Filters against this page's own search box, independent of the selector's entry
            // text.
            search.TextChanged += delegate { RefreshRows(); };
            RefreshRows();

            Button cancel = new()
            {
                Text = UiKit.IconText("Cancel"),
                BackgroundColor = Color.FromArgb("#E2E8F0"),
                TextColor = Color.FromArgb("#172033"),
                FontFamily = "OpenSansSemibold",
                FontSize = 14,
                CornerRadius = 14,
                HeightRequest = 44
            };
            cancel.Clicked += async delegate
            {
                _result.TrySetResult(null);
                await Navigation.PopModalAsync(false);
            };

            Border card = new()
            {
                BackgroundColor = Colors.White,
                Stroke = Color.FromArgb("#D9E7EF"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 22 },
                Padding = new Thickness(18),
                Shadow = new Shadow
                {
                    Brush = Color.FromArgb("#0F172A"),
                    Offset = new Point(0, 12),
                    Radius = 28,
                    Opacity = 0.22f
                },
                Content = new Grid
                {
                    RowSpacing = 12,
                    MaximumHeightRequest = 620,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    Children =
                    {
                        header,
                        search,
                        scroll,
                        cancel
                    }
                },
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill
            };

            Content = card;
            // Rows are assigned after the grid is built; the header stays in row 0 by default.
            Grid.SetRow(search, 1);
            Grid.SetRow(scroll, 2);
            Grid.SetRow(cancel, 3);

            void RefreshRows()
            {
                rows.Children.Clear();
                string query = search.Text?.Trim() ?? "";
                // Up to 100 case-insensitive matches; an empty query shows the first 100 options.
                List<PopupOption<T>> filtered = options
                    .Where(option => string.IsNullOrWhiteSpace(query) || option.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(100)
                    .ToList();

                if (filtered.Count == 0)
                {
                    rows.Children.Add(new Label
                    {
                        Text = "No matching record",
                        FontSize = 14,
                        TextColor = Color.FromArgb("#64748B"),
                        Padding = new Thickness(8, 14),
                        HorizontalTextAlignment = TextAlignment.Center
                    });
                    return;
                }

                foreach (PopupOption<T> option in filtered)
                {
                    // Uses T's default equality, so for reference types without an Equals override
                    // only the same instance is highlighted.
                    bool selected = EqualityComparer<T>.Default.Equals(option.Value, selectedItem);

                    if (useButtonRows)
                    {
                        Button button = new()
                        {
                            Text = selected ? $"{option.Text} (Selected)" : option.Text,
                            FontSize = 15,
                            FontFamily = selected ? "OpenSansSemibold" : "OpenSansRegular",
                            TextColor = selected ? Color.FromArgb("#0F766E") : Color.FromArgb("#172033"),
                            BackgroundColor = selected ? Color.FromArgb("#E8F6FF") : Color.FromArgb("#F8FAFC"),
                            BorderColor = selected ? Color.FromArgb("#7DD3FC") : Color.FromArgb("#E2E8F0"),
                            BorderWidth = 1,
                            CornerRadius = 14,
                            HeightRequest = 46,
                            Padding = new Thickness(12, 0),
                            HorizontalOptions = LayoutOptions.Fill,
                            LineBreakMode = LineBreakMode.TailTruncation
                        };

                        button.Clicked += delegate { SelectAndClose(option); };
                        rows.Children.Add(button);
                        continue;
                    }

                    Label label = new()
                    {
                        Text = option.Text,
                        FontSize = 15,
                        FontFamily = selected ? "OpenSansSemibold" : "OpenSansRegular",
                        TextColor = selected ? Color.FromArgb("#0F766E") : Color.FromArgb("#172033"),
                        VerticalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };

                    Label tick = new()
                    {
                        Text = selected ? "✓" : "",
                        FontSize = 17,
                        TextColor = Color.FromArgb("#0F766E"),
                        VerticalTextAlignment = TextAlignment.Center
                    };

                    Grid content = new()
                    {
                        ColumnSpacing = 10,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        }
                    };

                    content.Add(label, 0, 0);
                    content.Add(tick, 1, 0);

                    // A nearly invisible button is laid over both columns to catch clicks on the
                    // row content. The border's tap recognizer leads to the same SelectAndClose.
                    Button tap = new()
                    {
                        Text = "",
                        BackgroundColor = Colors.Transparent,
                        BorderWidth = 0,
                        Opacity = 0.01,
                        Padding = 0,
                        Margin = 0
                    };

                    tap.Clicked += delegate { SelectAndClose(option); };
                    content.Add(tap, 0, 0);
                    Grid.SetColumnSpan(tap, 2);

                    Border row = new()
                    {
                        BackgroundColor = selected ? Color.FromArgb("#E8F6FF") : Color.FromArgb("#F8FAFC"),
                        Stroke = selected ? Color.FromArgb("#7DD3FC") : Color.FromArgb("#E2E8F0"),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                        Padding = new Thickness(12, 10),
                        Content = content
                    };
                    row.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = new Command(() => SelectAndClose(option))
                    });

                    rows.Children.Add(row);
                }
            }

            // async void because it is called from click handlers and a command that cannot await
            // it.
            async void SelectAndClose(PopupOption<T> option)
            {
                _result.TrySetResult(option);
                await Navigation.PopModalAsync(false);
            }
        }

        /// <summary>
        /// Returning true keeps the system from popping the page itself; CloseAsync completes the
        /// result with null and pops the modal.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            _ = CloseAsync();
            return true;
        }

        private async Task CloseAsync()
        {
            _result.TrySetResult(null);
            await Navigation.PopModalAsync(false);
        }
    }
}
