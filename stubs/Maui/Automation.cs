// Stand-in only (no MAUI counterpart): starts the app as a platform would, and drives its screens as a user would,
// for the host (stubs/MauiHost) and the tests alike.
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.StandIn;

public enum DialogKind { Alert, ActionSheet, FilePicker }

/// <summary>An open alert, action sheet or file picker, waiting for an answer.</summary>
public sealed class Dialog
{
    /// <summary>
    /// Dialogs queue in the order they were shown, and Open returns the oldest unanswered one, so a
    /// test answers them first come, first served.
    /// </summary>
    private static readonly List<Dialog> OpenDialogs = new();
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Dialog(DialogKind kind, string title, string? message, IReadOnlyList<string> buttons)
    {
        Kind = kind;
        Title = title;
        Message = message;
        Buttons = buttons;
    }

    public DialogKind Kind { get; }
    public string Title { get; }
    public string? Message { get; }
    public IReadOnlyList<string> Buttons { get; }

    public static Dialog? Open
    {
        get
        {
            lock (OpenDialogs)
                return OpenDialogs.FirstOrDefault();
        }
    }

    internal static Task<string?> Show(DialogKind kind, string title, string? message, IReadOnlyList<string> buttons)
    {
        var dialog = new Dialog(kind, title, message, buttons);
        lock (OpenDialogs)
            OpenDialogs.Add(dialog);
        return dialog._answer.Task;
    }

    /// <summary>A button's text, an action sheet's choice, or a file path for the file picker.</summary>
    public void Answer(string answer)
    {
        // A file picker takes any text as its path, but an alert or action sheet takes only one of
        // its button texts; a wrong one throws before the dialog is removed, so it stays open.
        if (Kind != DialogKind.FilePicker && !Buttons.Contains(answer))
            throw new ArgumentException($"'{answer}' is not one of: {string.Join(", ", Buttons)}");
        lock (OpenDialogs)
            OpenDialogs.Remove(this);
        _answer.SetResult(answer);
    }

    public override string ToString() =>
        $"{Kind} \"{Title}\"{(Message == null ? "" : $": {Message}")} [{string.Join(" | ", Buttons)}]";
}

public static class Ui
{
    private static VisualElement? _focused;

    /// <summary>Starts the UI loop and the app the way a platform does: CreateMauiApp, the app, its window, the first page.</summary>
    public static Application Start(Func<MauiApp> createMauiApp)
    {
        UiLoop.Start();
        return UiLoop.Invoke(() =>
        {
            var app = createMauiApp().CreateApp();
            app.OpenWindow();
            return app;
        }).GetAwaiter().GetResult();
    }

    /// <summary>The page on screen: the top modal, else the Shell's page, else the window's page.</summary>
    public static Page? CurrentPage
    {
        get
        {
            var modals = ModalNavigation.Instance.ModalStack;
            if (modals.Count > 0)
                return modals[^1];
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            return page is Shell shell ? shell.CurrentPage : page;
        }
    }

    public static IEnumerable<Element> Walk(Element root)
    {
        yield return root;
        foreach (var child in root.LogicalChildren)
            foreach (var element in Walk(child))
                yield return element;
    }

    /// <summary>The elements on screen below root (the current page by default), hidden subtrees left out.</summary>
    public static IEnumerable<Element> Visible(Element? root = null)
    {
        root ??= CurrentPage;
        if (root == null || root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        var children = root is CollectionView list && list.ItemViews.Count == 0 && list.EmptyView is Element empty ? [empty] : root.LogicalChildren;
        foreach (var child in children)
            foreach (var element in Visible(child))
                yield return element;
    }

    public static bool IsActionable(Element element) => element switch
    {
        Button or ImageButton or InputView or CheckBox or Switch or DatePicker or Slider or CollectionView => true,
        View view => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any(),
        _ => false
    };

    public static T Run<T>(Func<T> func) => UiLoop.Invoke(func).GetAwaiter().GetResult();

    /// <summary>Runs a user action on the UI thread, then waits until the app is idle.</summary>
    public static void Act(Action action)
    {
        Run(() => { action(); return 0; });
        WaitIdle();
    }

    public static void WaitIdle() => UiLoop.WaitIdle();

    public static void RunTimersNow()
    {
        UiLoop.RunTimersNow();
        WaitIdle();
    }

    private static void MoveFocus(VisualElement? element)
    {
        if (ReferenceEquals(_focused, element))
            return;
        var previous = _focused;
        _focused = element;
        previous?.Unfocus();
        element?.Focus();
    }

    private static void EnsureEnabled(VisualElement element)
    {
        for (Element? e = element; e != null; e = e.Parent)
            if (e is VisualElement { IsEnabled: false })
                throw new InvalidOperationException("The element is disabled.");
    }

    public static void Tap(Element element) => Act(() =>
    {
        var view = (VisualElement)element;
        EnsureEnabled(view);
        // Tapping an entry or editor focuses it, and tapping anything else takes focus away, so
        // the input that held focus is unfocused first.
        MoveFocus(view is InputView ? view : null);
        switch (element)
        {
            case Button button:
                button.SendClicked();
                break;
            case ImageButton imageButton:
                imageButton.SendClicked();
                break;
            case View tappable when tappable.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                foreach (var tap in tappable.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    tap.SendTapped(tappable);
                break;
            case InputView:
                break;
            default:
                throw new InvalidOperationException($"{element.GetType().Name} cannot be tapped.");
        }
    });

    /// <summary>Focuses the entry or editor and types the text, replacing what it held.</summary>
    public static void Type(InputView input, string text) => Act(() =>
    {
        EnsureEnabled(input);
        MoveFocus(input);
        // Text longer than MaxLength is cut to it; for example, MaxLength 5 and "abcdefg" give
        // "abcde".
        input.Text = input.MaxLength < text.Length ? text[..input.MaxLength] : text;
    });

    /// <summary>Presses the keyboard's return key in an entry.</summary>
    public static void Complete(Entry entry) => Act(entry.SendCompleted);

    public static void Select(CollectionView list, int index) => Act(() =>
    {
        EnsureEnabled(list);
        MoveFocus(null);
        list.SelectedItem = list.Items[index];
    });

    public static void Check(CheckBox box, bool? value = null) => Act(() =>
    {
        EnsureEnabled(box);
        MoveFocus(null);
        box.IsChecked = value ?? !box.IsChecked;
    });

    public static void Toggle(Switch toggle, bool? value = null) => Act(() =>
    {
        EnsureEnabled(toggle);
        MoveFocus(null);
        toggle.IsToggled = value ?? !toggle.IsToggled;
    });

    public static void SetDate(DatePicker picker, DateTime date) => Act(() =>
    {
        EnsureEnabled(picker);
        MoveFocus(null);
        picker.Date = date;
    });

    public static void Slide(Slider slider, double value) => Act(() =>
    {
        EnsureEnabled(slider);
        MoveFocus(null);
        slider.Value = value;
    });

    public static void Answer(string answer) => Act(() =>
        (Dialog.Open ?? throw new InvalidOperationException("No dialog is open.")).Answer(answer));

    /// <summary>The back button: pops the top modal unless the page handles it.</summary>
    public static void Back() => Act(() =>
    {
        var modals = ModalNavigation.Instance.ModalStack;
        if (modals.Count > 0 && !modals[^1].SendBackButtonPressed())
            _ = ModalNavigation.Instance.PopModalAsync();
    });

    public static void GoTo(string route) => Act(() => _ = Shell.Current?.GoToAsync("//" + route.TrimStart('/')));

    /// <summary>The flyout menu: the Shell's items that are visible.</summary>
    public static IReadOnlyList<ShellContent> Menu() => Run(() =>
        Shell.Current?.Items.Where(item => Shell.GetFlyoutItemIsVisible(item)).ToList() ?? new List<ShellContent>());

    /// <summary>The current screen as an indented list; every element that can be acted on is numbered.</summary>
    public static string Describe(List<Element> numbered) => Run(() =>
    {
        numbered.Clear();
        var text = new StringBuilder();
        var page = CurrentPage;
        if (page == null)
            return "(no page)";
        text.AppendLine($"== {page.Title ?? page.GetType().Name} ==");
        DescribeElement(page, 0, text, numbered);
        return text.ToString();
    });

    private static void DescribeElement(Element element, int depth, StringBuilder text, List<Element> numbered)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var line = Line(element);
        if (line != null)
        {
            var number = "";
            if (IsActionable(element))
            {
                numbered.Add(element);
                // Numbers start at 1 and follow the walk order, so the element shown as [n] is
                // numbered[n - 1].
                number = $"[{numbered.Count}] ";
            }
            if (element is VisualElement { IsEnabled: false })
                line += " (disabled)";
            text.Append(' ', depth * 2).Append(number).AppendLine(line);
            depth++;
        }
        if (element is CollectionView list)
        {
            if (list.ItemViews.Count == 0)
            {
                if (list.EmptyView is Element empty)
                    DescribeElement(empty, depth, text, numbered);
                else if (list.EmptyView != null)
                    text.Append(' ', depth * 2).AppendLine(list.EmptyView.ToString());
                return;
            }
            for (var i = 0; i < list.ItemViews.Count; i++)
            {
                // An item is marked selected when SelectedItem is the same object as that item
                // view's BindingContext.
                text.Append(' ', depth * 2).AppendLine($"item {i + 1}{(ReferenceEquals(list.SelectedItem, list.ItemViews[i].BindingContext) ? " (selected)" : "")}:");
                DescribeElement(list.ItemViews[i], depth + 1, text, numbered);
            }
            return;
        }
        foreach (var child in element.LogicalChildren)
            DescribeElement(child, depth, text, numbered);
    }

    private static string? Line(Element element) => element switch
    {
        Label label => string.IsNullOrEmpty(label.Text) ? null : (IsActionable(label) ? "Link " : "") + $"\"{label.Text}\"",
        Button button => $"Button \"{button.Text}\"",
        ImageButton imageButton => $"ImageButton {imageButton.Source?.File}",
        Entry entry => $"Entry ({entry.Placeholder}) \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"",
        Editor editor => $"Editor ({editor.Placeholder}) \"{editor.Text}\"",
        CheckBox box => $"CheckBox [{(box.IsChecked ? "x" : " ")}]",
        Switch toggle => $"Switch {(toggle.IsToggled ? "on" : "off")}",
        DatePicker picker => $"Date {picker.Date:yyyy-MM-dd}",
        Slider slider => $"Slider {slider.Value} ({slider.Minimum} to {slider.Maximum})",
        CollectionView list => $"List ({list.ItemViews.Count} items)",
        Image image => image.Source?.File == null ? null : $"Image {image.Source.File}",
        View view when IsActionable(view) => "Tappable",
        _ => null
    };
}
