// Stand-in for MAUI's pages, modal navigation, dialogs, Application, Window and Shell, written from the app's calls.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui
{
    public interface IActivationState { }
}

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// MAUI's INavigation also has the page stack (NavigationStack, PushAsync, PopAsync and more);
    /// this one keeps only the modal stack.
    /// </summary>
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        Task PushModalAsync(Page page, bool animated = true);
        Task<Page?> PopModalAsync(bool animated = true);
    }

    /// <summary>The one modal stack of the window; the page under a popped modal appears again.</summary>
    internal sealed class ModalNavigation : INavigation
    {
        public static readonly ModalNavigation Instance = new();
        private readonly List<Page> _stack = new();

        public IReadOnlyList<Page> ModalStack => _stack;

        /// <summary>
        /// Here and in PopModalAsync, the animated argument is ignored and the returned task is
        /// already complete; MAUI animates the change.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated = true)
        {
            _stack.Add(page);
            page.Parent = Application.Current?.Windows.FirstOrDefault();
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page?> PopModalAsync(bool animated = true)
        {
            if (_stack.Count == 0)
                return Task.FromResult<Page?>(null);
            var page = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            page.SendLeaving();
            Ui.CurrentPage?.SendAppearing();
            return Task.FromResult<Page?>(page);
        }

        public void Clear() => _stack.Clear();
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }
        public Thickness Padding { get; set; }
        public INavigation Navigation => ModalNavigation.Instance;

        protected virtual void OnAppearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        internal bool SendBackButtonPressed() => OnBackButtonPressed();

        internal void SendAppearing()
        {
            foreach (var element in Ui.Walk(this).OfType<VisualElement>())
                element.SendLoaded();
            OnAppearing();
        }

        internal void SendLeaving()
        {
            foreach (var element in Ui.Walk(this).OfType<VisualElement>())
                element.SendUnloaded();
        }

        public Task DisplayAlertAsync(string title, string message, string cancel) => Dialog.Show(DialogKind.Alert, title, message, [cancel]);

        public async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel) =>
            await Dialog.Show(DialogKind.Alert, title, message, [accept, cancel]) == accept;

        public Task<string?> DisplayActionSheet(string title, string? cancel, string? destruction, params string[] buttons) =>
            Dialog.Show(DialogKind.ActionSheet, title, null, [.. buttons, .. new[] { destruction, cancel }.OfType<string>()]);

        public Task<string?> DisplayActionSheetAsync(string title, string? cancel, string? destruction, params string[] buttons) =>
            DisplayActionSheet(title, cancel, destruction, buttons);
    }

    public class ContentPage : Page
    {
        private View? _content;

        public View? Content
        {
            get => _content;
            set
            {
                _content = value;
                Adopt(value);
            }
        }

        public override IEnumerable<Element> LogicalChildren => _content == null ? [] : [_content];
    }

    public class Window : Element
    {
        private Page? _page;

        public Window() { }
        public Window(Page page) => Page = page;

        /// <summary>Setting it shows the new page (a Shell shows its first item).</summary>
        public Page? Page
        {
            get => _page;
            set
            {
                if (_page != value)
                    _page?.SendLeaving();
                _page = value;
                Adopt(value);
                if (value == null || Parent == null)
                    return;
                Show();
            }
        }

        internal void Show()
        {
            if (_page is Shell shell)
                shell.ShowFirstItem();
            else
                _page?.SendAppearing();
        }

        public override IEnumerable<Element> LogicalChildren => _page == null ? [] : [_page];
    }

    public class Application : Element
    {
        private readonly List<Window> _windows = new();

        public Application() => Current = this;

        public static Application? Current { get; private set; }
        public IReadOnlyList<Window> Windows => _windows;
        public ResourceDictionary Resources { get; set; } = new();
        public AppTheme UserAppTheme { get; set; }
        /// <summary>
        /// With no theme set, this gives Light whatever the device uses; in MAUI it follows the
        /// system theme.
        /// </summary>
        public AppTheme RequestedTheme => UserAppTheme == AppTheme.Unspecified ? AppTheme.Light : UserAppTheme;

        protected virtual Window CreateWindow(IActivationState? activationState) => throw new NotImplementedException();

        /// <summary>What the platform does at start: the app's window is made and its page shown.</summary>
        internal Window OpenWindow()
        {
            var window = CreateWindow(null);
            _windows.Add(window);
            window.Parent = this;
            window.Show();
            return window;
        }
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) => Location = new Uri(location, UriKind.RelativeOrAbsolute);
        public Uri Location { get; }
        public static implicit operator ShellNavigationState(string location) => new(location);
        public override string ToString() => Location.ToString();
    }

    public class ShellNavigatingEventArgs(ShellNavigationState? current, ShellNavigationState target) : EventArgs
    {
        public ShellNavigationState? Current { get; } = current;
        public ShellNavigationState Target { get; } = target;
        public bool Cancelled { get; private set; }
        public void Cancel() => Cancelled = true;
    }

    public class ShellNavigatedEventArgs(ShellNavigationState? previous, ShellNavigationState current) : EventArgs
    {
        public ShellNavigationState? Previous { get; } = previous;
        public ShellNavigationState Current { get; } = current;
    }

    public class ShellContent : BindableObject
    {
        public string? Title { get; set; }
        public ImageSource? Icon { get; set; }
        public string? Route { get; set; }
        public DataTemplate? ContentTemplate { get; set; }
        public Page? Content { get; internal set; }
    }

    [ContentProperty(nameof(Items))]
    public class Shell : Page
    {
        public static readonly BindableProperty FlyoutItemIsVisibleProperty = BindableProperty.Create("FlyoutItemIsVisible", true);
        public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.Create("NavBarIsVisible", true);

        private bool _started;

        public static Shell? Current => Application.Current?.Windows.FirstOrDefault()?.Page as Shell;

        public IList<ShellContent> Items { get; } = new List<ShellContent>();
        public Page? CurrentPage { get; private set; }
        public ShellNavigationState? CurrentState { get; private set; }
        public bool FlyoutIsPresented { get; set; }
        public FlyoutBehavior FlyoutBehavior { get; set; } = FlyoutBehavior.Flyout;
        public DataTemplate? ItemTemplate { get; set; }
        public event EventHandler<ShellNavigatingEventArgs>? Navigating;
        public event EventHandler<ShellNavigatedEventArgs>? Navigated;

        public override IEnumerable<Element> LogicalChildren => CurrentPage == null ? [] : [CurrentPage];

        public static void SetFlyoutItemIsVisible(BindableObject item, bool value) => item.SetValue(FlyoutItemIsVisibleProperty, value);
        public static bool GetFlyoutItemIsVisible(BindableObject item) => (bool)item.GetValue(FlyoutItemIsVisibleProperty)!;
        public static void SetNavBarIsVisible(BindableObject item, bool value) => item.SetValue(NavBarIsVisibleProperty, value);

        internal void ShowFirstItem()
        {
            if (_started)
            {
                CurrentPage?.SendAppearing();
                return;
            }
            _started = true;
            // In MAUI the first item is current from construction, before the app handles Navigating: not cancellable.
            if (Items.Count > 0)
                _ = GoToAsync("//" + Items[0].Route, true, cancellable: false);
        }

        public Task GoToAsync(ShellNavigationState state) => GoToAsync(state, true);

        public Task GoToAsync(ShellNavigationState state, bool animate) => GoToAsync(state, animate, cancellable: true);

        private Task GoToAsync(ShellNavigationState state, bool animate, bool cancellable)
        {
            var args = new ShellNavigatingEventArgs(CurrentState, state);
            if (cancellable)
                Navigating?.Invoke(this, args);
            if (args.Cancelled)
                return Task.CompletedTask;
            // Only a route equal to one item's Route is found, ignoring case and outer slashes;
            // query strings, relative routes and pushed pages, which MAUI's Shell handles, are
            // not, and any other route throws ArgumentException.
            var route = state.Location.ToString().Trim('/');
            var content = Items.FirstOrDefault(item => string.Equals(item.Route, route, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Unknown route: " + route);
            content.Content ??= (Page)content.ContentTemplate!.CreateContent();
            content.Content.Parent = this;
            var previous = CurrentState;
            if (CurrentPage != content.Content)
                CurrentPage?.SendLeaving();
            CurrentPage = content.Content;
            CurrentState = new ShellNavigationState("//" + content.Route);
            CurrentPage.SendAppearing();
            Navigated?.Invoke(this, new ShellNavigatedEventArgs(previous, CurrentState));
            return Task.CompletedTask;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }
}
