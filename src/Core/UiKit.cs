/*
 * Builds styled MAUI views (page roots, cards, labels, entries, buttons, flex rows, a filter with
 * a reset badge) and runs one shared busy overlay for the whole app. BeginBusy and EndBusy keep a
 * counter. The first BeginBusy raises BusyChanged(true), and the last EndBusy starts a 300 ms
 * delayed hide that any new BeginBusy cancels. Each PageRoot listens to BusyChanged while it is
 * loaded and shows or hides its own overlay copy. Card walks the view tree it wraps: it prefixes
 * button text with a glyph, hooks clicks to AppSession.Touch, and sizes CollectionViews from their
 * item counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace VEHICLELOGAPP;

public static class UiKit
{
    /// <summary>
    /// Guards _isBusy and _busyHideCts together; the counters are changed with Interlocked and are
    /// not covered by this lock.
    /// </summary>
    private static readonly object BusyLock = new();
    /// <summary>
    /// Number of BeginBusy calls not yet matched by EndBusy; unmatched EndBusy calls can briefly
    /// push it below zero.
    /// </summary>
    private static int _busyCount;
    /// <summary>
    /// Number of live SuppressBusy handles; within this class it is read only through
    /// IsBusySuppressed.
    /// </summary>
    private static int _busySuppressCount;
    /// <summary>
    /// Overlay state as last announced through BusyChanged; it stays true during the 300 ms hide
    /// delay.
    /// </summary>
    private static bool _isBusy;
    /// <summary>
    /// Token of the pending delayed hide, or null when no hide is scheduled; it is replaced or
    /// cancelled only under BusyLock.
    /// </summary>
    private static CancellationTokenSource? _busyHideCts;

    /// <summary>
    /// Raised outside the lock and from whatever thread triggered the change, so PageRoot marshals
    /// each handler call to the main thread.
    /// </summary>
    public static event Action<bool>? BusyChanged;
    public static bool IsBusy => _isBusy;
    public static bool IsBusySuppressed => Volatile.Read(ref _busySuppressCount) > 0;
    public static double LargeListHeight => 560;

    public static void OptimizeLargeList(CollectionView list)
    {
        list.HeightRequest = LargeListHeight;
        list.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
    }

    /// <summary>
    /// Each call must be paired with one Dispose of the returned handle; because this is a counter,
    /// nested suppressions work.
    /// </summary>
    public static IDisposable SuppressBusy()
    {
        Interlocked.Increment(ref _busySuppressCount);
        return new BusySuppression();
    }

    /// <summary>
    /// Sizes the list from its item count, capped at LargeListHeight. With the default 220: 3 items
    /// gives max(232, 670) = 670, clamped to 560; 1 item gives max(232, 230) = 232; 0 items hides
    /// the list.
    /// </summary>
    public static void UpdateAdaptiveListHeight(CollectionView list, int count, double estimatedRowHeight = 220)
    {
        if (count <= 0)
        {
            list.HeightRequest = 0;
            list.IsVisible = false;
            return;
        }

        list.IsVisible = true;
        list.HeightRequest = Math.Min(LargeListHeight, Math.Max(estimatedRowHeight + 12, count * estimatedRowHeight + 10));
        // A single row needs no scrolling, so its scroll bar is hidden.
        list.VerticalScrollBarVisibility = count <= 1 ? ScrollBarVisibility.Never : ScrollBarVisibility.Default;
        list.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
    }

    /// <summary>
    /// Offsets are captured before the action runs. Restoring is skipped when there is no
    /// ScrollView or it was at the top, so a horizontal offset alone is never restored.
    /// </summary>
    public static async Task PreserveScrollAsync(ScrollView? scrollView, Func<Task> action)
    {
        var x = scrollView?.ScrollX ?? 0;
        var y = scrollView?.ScrollY ?? 0;
        await action();
        if (scrollView is null || y <= 0)
            return;

        // Waits 50 ms on the main thread before scrolling back without animation.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Task.Delay(50);
            await scrollView.ScrollToAsync(x, y, false);
        });
    }

    /// <summary>
    /// Index 0 or below means the list is already at its start, so nothing is scrolled.
    /// </summary>
    public static async Task RestoreCollectionPositionAsync(CollectionView? collectionView, int firstVisibleIndex)
    {
        if (collectionView is null || firstVisibleIndex <= 0)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Task.Delay(50);
            try
            {
                collectionView.ScrollTo(firstVisibleIndex, position: ScrollToPosition.Start, animate: false);
            }
            catch
            {
                // The backing list may have changed between selection and restore; a missing item should not fail the refresh.
            }
        });
    }

    /// <summary>
    /// Same 50 ms main-thread wait as the other scroll helpers, but this one scrolls with
    /// animation.
    /// </summary>
    public static async Task ScrollToTopAsync(ScrollView? scrollView)
    {
        if (scrollView is null)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Task.Delay(50);
            await scrollView.ScrollToAsync(0, 0, true);
        });
    }

    /// <summary>
    /// Returns a gradient Grid whose busy overlay is added only once the grid is loaded.
    /// </summary>
    public static Grid PageRoot()
    {
        var root = new Grid
        {
            Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromArgb("#F7FBFF"), 0),
                    new(Color.FromArgb("#EDF7F1"), .58f),
                    new(Color.FromArgb("#FFF7EA"), 1)
                },
                new Point(0, 0), new Point(1, 1))
        };

        var overlay = BusyOverlay();
        overlay.IsVisible = IsBusy;
        // Held in a variable so Unloaded removes the exact delegate that Loaded added.
        Action<bool> onBusyChanged = visible => MainThread.BeginInvokeOnMainThread(() => overlay.IsVisible = visible);
        root.Loaded += (_, _) =>
        {
            // Loaded can fire again after Unloaded; the Contains check stops the overlay from
            // being added twice while the handler is subscribed again.
            if (!root.Children.Contains(overlay))
                root.Add(overlay);
            // Busy state may have changed while the page was unloaded and not listening, so it is
            // synced again here.
            overlay.IsVisible = IsBusy;
            BusyChanged += onBusyChanged;
        };
        root.Unloaded += (_, _) => BusyChanged -= onBusyChanged;
        return root;
    }

    /// <summary>
    /// Only the 0→1 transition shows the overlay; nested calls just count.
    /// </summary>
    public static void BeginBusy()
    {
        if (Interlocked.Increment(ref _busyCount) == 1)
            SetBusy(true);
    }

    public static void EndBusy()
    {
        // An extra EndBusy can make the count negative. CompareExchange resets it to 0 only if no
        // other thread changed it in between. SetBusy(false) returns early when nothing is
        // showing.
        var count = Interlocked.Decrement(ref _busyCount);
        if (count <= 0)
        {
            Interlocked.CompareExchange(ref _busyCount, 0, count);
            SetBusy(false);
        }
    }

    private static void SetBusy(bool value)
    {
        // The show path cancels any pending hide first, so a quick BeginBusy after EndBusy keeps
        // the overlay up without raising the event again.
        if (value)
        {
            lock (BusyLock)
            {
                _busyHideCts?.Cancel();
                _busyHideCts = null;
                if (_isBusy)
                    return;

                _isBusy = true;
            }

            // The event is raised after the lock is released, so handlers never run while BusyLock
            // is held.
            BusyChanged?.Invoke(true);
            return;
        }

        CancellationTokenSource cts;
        lock (BusyLock)
        {
            if (!_isBusy)
                return;

            // A newer hide replaces an older one; the old task is cancelled and only the newest
            // token can clear _isBusy.
            _busyHideCts?.Cancel();
            cts = new CancellationTokenSource();
            _busyHideCts = cts;
        }

        // Fire-and-forget: the overlay disappears when the delayed task completes, not when
        // EndBusy returns.
        _ = HideBusyAfterDelayAsync(cts);
    }

    private static async Task HideBusyAfterDelayAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(300, cts.Token);
            lock (BusyLock)
            {
                // The hide is abandoned if it was cancelled, if a BeginBusy raised the count
                // during the delay, or if a newer hide has replaced this token.
                if (cts.IsCancellationRequested || _busyCount > 0 || !ReferenceEquals(_busyHideCts, cts))
                    return;

                _isBusy = false;
                _busyHideCts = null;
            }

            BusyChanged?.Invoke(false);
        }
        catch (OperationCanceledException)
        {
            // A new busy operation arrived quickly; keep the activity visible.
        }
        finally
        {
            // Each hide task disposes its own token source, whether it finished, returned early or
            // was cancelled.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Fills the page with a semi-transparent layer on top (ZIndex 9999). It does not pass input
    /// through, so taps beneath are blocked while it is visible.
    /// </summary>
    private static Grid BusyOverlay()
    {
        return new Grid
        {
            ZIndex = 9999,
            InputTransparent = false,
            BackgroundColor = Color.FromArgb("#380F172A"),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Children =
            {
                new ActivityIndicator
                {
                    IsRunning = true,
                    WidthRequest = 48,
                    HeightRequest = 48,
                    Color = Color.FromArgb("#1A8FE3"),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };
    }

    /// <summary>
    /// Only a ContentPage with content is animated. When busy, it waits 120 ms first. The content
    /// starts transparent, 34 units lower and at 97.5% scale, then fades in over 240 ms while
    /// sliding and scaling back over 340 ms.
    /// </summary>
    public static async Task AnimatePageOpenAsync(Page page)
    {
        if (page is not ContentPage { Content: { } content })
            return;

        if (IsBusy)
            await Task.Delay(120);

        // The start state is set again on every call, so a repeated open restarts from the same
        // offset.
        content.AbortAnimation("page-open");
        content.Opacity = 0;
        content.TranslationY = 34;
        content.Scale = 0.975;
        await Task.Delay(24);
        var fade = content.FadeTo(1, 240, Easing.CubicOut);
        var slide = content.TranslateTo(0, 0, 340, Easing.CubicOut);
        var scale = content.ScaleTo(1, 340, Easing.CubicOut);
        await Task.WhenAll(fade, slide, scale);
    }

    /// <summary>
    /// Fades the content to 0.2 opacity and lifts it 14 units. It leaves the content in that state;
    /// nothing here restores it.
    /// </summary>
    public static async Task AnimatePageExitAsync(Page page)
    {
        if (page is not ContentPage { Content: { } content })
            return;

        content.AbortAnimation("page-exit");
        await Task.WhenAll(
            content.FadeTo(0.2, 110, Easing.CubicIn),
            content.TranslateTo(0, -14, 130, Easing.CubicIn));
    }

    /// <summary>
    /// Changes the content tree before wrapping it: buttons get glyphs and activity tracking, and
    /// lists get adaptive heights. Theme colors are read once, when the card is built.
    /// </summary>
    public static Border Card(View content, Thickness? padding = null)
    {
        IconifyButtons(content);
        AttachAdaptiveListHeights(content);
        return new Border
        {
            Padding = padding ?? new Thickness(18),
            Margin = new Thickness(0, 0, 0, 14),
            BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#1A2230")
                : Colors.White,
            Stroke = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#2B3748")
                : Color.FromArgb("#D9E3EE"),
            StrokeShape = new RoundRectangle { CornerRadius = 22 },
            Shadow = new Shadow
            {
                Brush = Color.FromArgb("#64748B"),
                Offset = new Point(0, 6),
                Radius = 16,
                Opacity = .12f
            },
            Content = content
        };
    }

    /// <summary>
    /// Recurses only through Layout, Border and ScrollView, unlike IconifyButtons, which also
    /// enters ContentView. Lists whose ItemsSource is not an ICollection are left alone. The
    /// CollectionChanged handler stays attached as long as the collection lives.
    /// </summary>
    private static void AttachAdaptiveListHeights(View view)
    {
        if (view is CollectionView list && list.ItemsSource is ICollection collection)
        {
            UpdateAdaptiveListHeight(list, collection.Count);
            if (collection is System.Collections.Specialized.INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() => UpdateAdaptiveListHeight(list, collection.Count));
            }

            return;
        }

        if (view is Layout layout)
        {
            foreach (var child in layout.Children.OfType<View>())
                AttachAdaptiveListHeights(child);
        }
        else if (view is Border { Content: View content })
            AttachAdaptiveListHeights(content);
        else if (view is ScrollView { Content: View scrollableContent })
            AttachAdaptiveListHeights(scrollableContent);
    }

    public static Label Title(string text) => new()
    {
        Text = text,
        FontFamily = "OpenSansSemibold",
        FontSize = 26,
        TextColor = Color.FromArgb("#172033")
    };

    public static Label SectionTitle(string text) => new()
    {
        Text = text,
        FontFamily = "OpenSansSemibold",
        FontSize = 18,
        TextColor = Color.FromArgb("#172033")
    };

    public static Label Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextColor = Color.FromArgb("#64748B")
    };

    public static Entry Entry(string placeholder) => ConfigureActivity(new Entry
    {
        Placeholder = placeholder,
        BackgroundColor = Color.FromArgb("#F8FAFC"),
        TextColor = Color.FromArgb("#172033"),
        PlaceholderColor = Color.FromArgb("#94A3B8"),
        HeightRequest = 48,
        Margin = new Thickness(0, 4, 0, 0)
    });

    /// <summary>
    /// Setting Text inside the handler raises TextChanged again. By then the value is already
    /// uppercase and equal to NewTextValue, so the early return ends the loop.
    /// </summary>
    public static void EnforceUppercase(params InputView[] inputs)
    {
        foreach (var input in inputs)
        {
            input.TextChanged += (_, e) =>
            {
                var value = (e.NewTextValue ?? "").ToUpperInvariant();
                if (value == e.NewTextValue)
                    return;

                if (input is Entry entry)
                {
                    // The cursor is clamped to the new length before the text is replaced, then
                    // restored so typing continues at the same place.
                    var cursor = Math.Min(entry.CursorPosition, value.Length);
                    entry.Text = value;
                    entry.CursorPosition = cursor;
                }
                else
                {
                    input.Text = value;
                }
            };
        }
    }

    /// <summary>
    /// The button text gets a glyph prefix, and each click touches the session.
    /// </summary>
    public static Button PrimaryButton(string text) => ConfigureAndroidButton(ConfigureActivity(new Button
    {
        Text = IconText(text),
        BackgroundColor = Color.FromArgb("#1A8FE3"),
        TextColor = Colors.White,
        FontFamily = "OpenSansSemibold",
        CornerRadius = 18,
        Padding = new Thickness(18, 10)
    }));

    /// <summary>
    /// Each child gets a 320-unit flex basis and grows, so children share a row when wide enough
    /// and wrap onto new lines otherwise.
    /// </summary>
    public static FlexLayout ResponsiveRow(params View[] children)
    {
        var row = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Stretch,
            JustifyContent = FlexJustify.Start
        };

        foreach (var child in children)
        {
            child.Margin = new Thickness(0, 0, 12, 0);
            FlexLayout.SetBasis(child, new FlexBasis(320, false));
            FlexLayout.SetGrow(child, 1);
            row.Children.Add(child);
        }

        return row;
    }

    public static FlexLayout CompactButtonRow(params Button[] buttons)
    {
        var row = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Stretch,
            JustifyContent = FlexJustify.Start
        };

        foreach (var button in buttons)
        {
            button.Margin = new Thickness(0, 0, 8, 0);
            // The glyph chosen for the text is removed before counting. For example, "✓ Save" maps
            // to "✓", leaving "Save" (4 characters), so the basis is 170 and the minimum width is
            // 150; labels over 14 characters get 210 and 190.
            var labelLength = (button.Text ?? "").Replace(IconFor(button.Text ?? ""), "").Trim().Length;
            var width = labelLength > 14 ? 210 : 170;
            button.MinimumWidthRequest = width - 20;
            // An explicit height already set on the button is kept; otherwise it defaults to 38.
            button.HeightRequest = button.HeightRequest > 0 ? button.HeightRequest : 38;
            FlexLayout.SetBasis(button, new FlexBasis(width, false));
            // Grow 0 keeps buttons at their basis width instead of stretching across the row.
            FlexLayout.SetGrow(button, 0);
            row.Children.Add(button);
        }

        return row;
    }

    public static VerticalStackLayout FieldWithLabel(string label, View field)
    {
        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = label, FontSize = 13, TextColor = Color.FromArgb("#475569") },
                field
            }
        };
    }

    /// <summary>
    /// The field fills a star column and the 46-unit reset badge sits in an auto column at its
    /// bottom edge. Tapping the badge runs reset and then unfocuses the field.
    /// </summary>
    public static View ResettableFilter(View field, Action reset)
    {
        var resetIcon = new GraphicsView
        {
            WidthRequest = 24,
            HeightRequest = 24,
            Drawable = new ResetIconDrawable(Color.FromArgb("#0F766E")),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        var resetBadge = new Border
        {
            WidthRequest = 46,
            HeightRequest = 46,
            Padding = new Thickness(0),
            Stroke = Color.FromArgb("#BFE3DD"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            BackgroundColor = Color.FromArgb("#E8F3F1"),
            Content = resetIcon,
            VerticalOptions = LayoutOptions.End
        };

        resetBadge.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                reset();
                field?.Unfocus();
            })
        });

        var container = new Grid { ColumnSpacing = 8 };
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        container.Add(field, 0, 0);
        container.Add(resetBadge, 1, 0);
        return container;
    }

    public static View DateField(Page owner, DatePicker picker, string title)
    {
        return picker;
    }

    /// <summary>
    /// The _disposed flag makes a repeated Dispose decrement the suppression count only once.
    /// </summary>
    private sealed class BusySuppression : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Interlocked.Decrement(ref _busySuppressCount);
        }
    }

    /// <summary>
    /// Draws a 318° arc inset 3 units from the square box and a filled triangle near its upper
    /// right as the arrowhead. The triangle's offsets are fixed units from the center, sized for
    /// the 24-unit view used in ResettableFilter.
    /// </summary>
    private sealed class ResetIconDrawable(Color color) : IDrawable
    {
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var box = MathF.Min(dirtyRect.Width, dirtyRect.Height);
            var x = dirtyRect.Center.X - box / 2f + 3;
            var y = dirtyRect.Center.Y - box / 2f + 3;
            var arcSize = box - 6;

            canvas.StrokeColor = color;
            canvas.StrokeSize = 2.7f;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawArc(x, y, arcSize, arcSize, 38, 318, false, false);

            var arrow = new PathF();
            arrow.MoveTo(dirtyRect.Center.X + 6.6f, dirtyRect.Center.Y - 8.2f);
            arrow.LineTo(dirtyRect.Center.X + 10.7f, dirtyRect.Center.Y - 3.6f);
            arrow.LineTo(dirtyRect.Center.X + 4.7f, dirtyRect.Center.Y - 2.8f);
            arrow.Close();
            canvas.FillColor = color;
            canvas.FillPath(arrow);
        }
    }

    /// <summary>
    /// Blank text is returned unchanged. Text that already starts with a known glyph prefix is kept
    /// as is, so applying this twice is harmless: "Save" becomes "✓ Save" and then stays "✓ Save".
    /// </summary>
    public static string IconText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        return HasKnownIconPrefix(text) ? text : $"{IconFor(text)} {text}";
    }

    private static readonly string[] IconPrefixes = ["+ ", "✓ ", "× ", "⟳ ", "☎ ", "◉ ", "↓ ", "✎ ", "⏻ ", "⚿ ", "⚙ ", "◆ ", "▣ ", "◌ ", "→ ", "✕ ", "• "];

    public static void IconifyButtons(IView view)
    {
        if (view is Button button && !string.IsNullOrWhiteSpace(button.Text))
        {
            button.Text = IconText(button.Text);
            // Removing before adding leaves exactly one handler. This holds even when
            // ConfigureActivity already subscribed the same method, or when a tree is iconified
            // more than once.
            button.Clicked -= OnAnyButtonClicked;
            button.Clicked += OnAnyButtonClicked;
        }

        // Containers are searched after the button check, so a Button is never treated as a
        // container.
        if (view is Layout layout)
        {
            foreach (var child in layout.Children)
                IconifyButtons(child);
            return;
        }

        if (view is Border border && border.Content is not null)
        {
            IconifyButtons(border.Content);
            return;
        }

        if (view is ContentView content && content.Content is not null)
        {
            IconifyButtons(content.Content);
            return;
        }

        if (view is ScrollView scroll && scroll.Content is not null)
            IconifyButtons(scroll.Content);
    }

    private static bool HasKnownIconPrefix(string text) => IconPrefixes.Any(prefix => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first matching rule wins, in the order written, and matching is by substring on
    /// lowercase text. For example, "Reset Password" gets "⟳", not "⚿", because reset is checked
    /// first. Text that matches nothing gets "•".
    /// </summary>
    private static string IconFor(string text)
    {
        var lower = text.ToLowerInvariant();
        if (lower.Contains("reset")) return "⟳";
        if (lower.Contains("save") || lower.Contains("update") || lower.Contains("load") || lower.Contains("refresh") || lower.Contains("approve")) return "✓";
        if (lower.Contains("edit")) return "✎";
        if (lower.Contains("delete") || lower.Contains("remove") || lower.Contains("close") || lower.Contains("cancel")) return "×";
        if (lower.Contains("excel") || lower.Contains("pdf") || lower.Contains("download") || lower.Contains("export")) return "↓";
        if (lower.Contains("login") || lower.Contains("sign")) return "→";
        if (lower.Contains("create") || lower.Contains("add") || lower.Contains("open")) return "+";
        if (lower.Contains("api")) return "⚙";
        if (lower.Contains("call")) return "☎";
        if (lower.Contains("logout") || lower.Contains("exit")) return "⏻";
        if (lower.Contains("map") || lower.Contains("assign") || lower.Contains("vehicle")) return "▣";
        if (lower.Contains("report") || lower.Contains("history") || lower.Contains("view") || lower.Contains("show")) return "◉";
        if (lower.Contains("password") || lower.Contains("change")) return "⚿";
        if (lower.Contains("user") || lower.Contains("access")) return "◆";
        if (lower.Contains("driver")) return "◌";
        return "•";
    }

    /// <summary>
    /// Every hooked click marks session activity through AppSession.Touch.
    /// </summary>
    private static void OnAnyButtonClicked(object? sender, EventArgs e) => AppSession.Touch();

    /// <summary>
    /// Entries record activity on both typing and focus; buttons share the single click handler
    /// that IconifyButtons deduplicates.
    /// </summary>
    private static T ConfigureActivity<T>(T view) where T : View
    {
        if (view is Entry entry)
        {
            entry.TextChanged += (_, _) => AppSession.Touch();
            entry.Focused += (_, _) => AppSession.Touch();
        }
        else if (view is Button button)
        {
            button.Clicked += OnAnyButtonClicked;
        }

        return view;
    }

    private static Button ConfigureAndroidButton(Button button)
    {
        return button;
    }

    public static async Task AlertAsync(Page owner, string title, string message, string ok = "OK")
    {
        await owner.DisplayAlertAsync(title, message, ok);
    }

    /// <summary>
    /// Returns true when the accept button is chosen, and false for cancel.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Page owner, string title, string message, string accept, string cancel = "Cancel")
    {
        return await owner.DisplayAlertAsync(title, message, accept, cancel);
    }

    /// <summary>
    /// Page content column capped at 1080 units wide, starting with the title and a muted subtitle.
    /// </summary>
    public static VerticalStackLayout PageStack(string title, string subtitle)
    {
        return new VerticalStackLayout
        {
            Padding = new Thickness(20, 24, 20, 28),
            Spacing = 16,
            MaximumWidthRequest = 1080,
            Children = { Title(title), Muted(subtitle) }
        };
    }
}
