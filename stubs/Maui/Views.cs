// Stand-in for MAUI's visual elements, views and layouts, written from the app's calls.
// Sizes, colours, fonts, shadows and layout options are stored, never computed: nothing is drawn.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui
{
    public interface IView { }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static implicit operator Thickness(double uniform) => new(uniform);
    }

    public struct CornerRadius
    {
        /// <summary>
        /// Only the top-left corner is stored and there are no other corner properties, unlike
        /// MAUI, whose uniform constructor sets all four corners.
        /// </summary>
        public CornerRadius(double uniform) => TopLeft = uniform;
        public double TopLeft { get; }
        public static implicit operator CornerRadius(double uniform) => new(uniform);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public readonly struct GridLength
    {
        public GridLength(double value, GridUnitType type = GridUnitType.Absolute)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
        public static implicit operator GridLength(double value) => new(value);
    }

    public enum TextAlignment { Start, Center, End, Justify }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum Aspect { AspectFit, AspectFill, Fill, Center }
    public enum FlyoutBehavior { Disabled, Flyout, Locked }
    public enum TextTransform { None, Default, Lowercase, Uppercase }
    public enum TextDecorations { None, Underline, Strikethrough }

    public class Keyboard
    {
        public static Keyboard Default { get; } = new();
        public static Keyboard Numeric { get; } = new();
        public static Keyboard Telephone { get; } = new();
        public static Keyboard Url { get; } = new();
    }

    public sealed class Easing
    {
        public static readonly Easing Linear = new();
        public static readonly Easing CubicIn = new();
        public static readonly Easing CubicOut = new();
        public static readonly Easing SpringOut = new();
    }

    public interface IElementHandler
    {
        object? PlatformView { get; }
    }
}

namespace Microsoft.Maui.Layouts
{
    public enum FlexDirection { Row, RowReverse, Column, ColumnReverse }
    public enum FlexWrap { NoWrap, Wrap, Reverse }
    public enum FlexAlignItems { Stretch, Center, Start, End }
    public enum FlexJustify { Start, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }

    public readonly struct FlexBasis
    {
        public FlexBasis(float length, bool isRelative = false)
        {
            Length = length;
            IsRelative = isRelative;
        }

        public float Length { get; }
        public bool IsRelative { get; }
    }
}

namespace Microsoft.Maui.Controls
{
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum EditorAutoSizeOption { Disabled, TextChanges }

    public struct LayoutOptions
    {
        private LayoutOptions(int alignment) => Alignment = alignment;
        public int Alignment { get; }
        public static readonly LayoutOptions Start = new(0);
        public static readonly LayoutOptions Center = new(1);
        public static readonly LayoutOptions End = new(2);
        public static readonly LayoutOptions Fill = new(3);
        /// <summary>
        /// FillAndExpand is identical to Fill here and has no expand flag, unlike MAUI, where it
        /// also sets Expands to true.
        /// </summary>
        public static readonly LayoutOptions FillAndExpand = new(3);
    }

    public abstract class Brush
    {
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public sealed class SolidColorBrush(Color color) : Brush
    {
        public Color Color { get; } = color;
    }

    public sealed class GradientStop(Color color, float offset)
    {
        public Color Color { get; } = color;
        public float Offset { get; } = offset;
    }

    public sealed class GradientStopCollection : List<GradientStop> { }

    public sealed class LinearGradientBrush(GradientStopCollection stops, Point start, Point end) : Brush
    {
        public GradientStopCollection GradientStops { get; } = stops;
        public Point StartPoint { get; } = start;
        public Point EndPoint { get; } = end;
    }

    public sealed class Shadow
    {
        public Brush? Brush { get; set; }
        public Point Offset { get; set; }
        public float Radius { get; set; }
        public float Opacity { get; set; }
    }

    public class FocusEventArgs(VisualElement element, bool isFocused) : EventArgs
    {
        public VisualElement VisualElement { get; } = element;
        public bool IsFocused { get; } = isFocused;
    }

    public class VisualElement : Element, IView
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create("IsVisible", true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create("IsEnabled", true);

        private bool _loaded;
        private readonly List<CancellationTokenSource> _animations = new();

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty)!; set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty)!; set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get; set; } = 1;
        public double Scale { get; set; } = 1;
        public double Rotation { get; set; }
        public double AnchorY { get; set; } = .5;
        public double TranslationX { get; set; }
        public double TranslationY { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public double MaximumWidthRequest { get; set; } = double.PositiveInfinity;
        public double MaximumHeightRequest { get; set; } = double.PositiveInfinity;
        public Color? BackgroundColor { get; set; }
        public Brush? Background { get; set; }
        public bool InputTransparent { get; set; }
        public int ZIndex { get; set; }
        public Shadow? Shadow { get; set; }
        public bool IsClippedToBounds { get; set; }
        public bool IsFocused { get; private set; }
        public ResourceDictionary Resources { get; set; } = new();
        public IElementHandler? Handler { get; private set; }

        public event EventHandler? Loaded;
        public event EventHandler? Unloaded;
        public event EventHandler? HandlerChanged;
        public event EventHandler<FocusEventArgs>? Focused;
        public event EventHandler<FocusEventArgs>? Unfocused;

        /// <summary>Raised when the element comes on screen, and again when it comes back after leaving it.</summary>
        internal void SendLoaded()
        {
            if (_loaded)
                return;
            _loaded = true;
            // HandlerChanged fires on every load and Handler stays null, unlike MAUI, which raises
            // it when a platform handler is attached or removed and exposes that handler.
            HandlerChanged?.Invoke(this, EventArgs.Empty);
            Loaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raised when the element's page leaves the screen.</summary>
        internal void SendUnloaded()
        {
            if (!_loaded)
                return;
            _loaded = false;
            Unloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Focus always returns true and leaves any other focused element focused, unlike MAUI,
        /// where the platform moves focus and the element that had it raises Unfocused.
        /// </summary>
        public bool Focus()
        {
            if (!IsFocused)
            {
                IsFocused = true;
                Focused?.Invoke(this, new FocusEventArgs(this, true));
            }
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused)
                return;
            IsFocused = false;
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        /// <summary>
        /// Easing is ignored, and the property jumps to its target once the length has passed, with
        /// no values in between. MAUI instead steps the property along the easing curve.
        /// </summary>
        public Task<bool> FadeTo(double opacity, uint length = 250, Easing? easing = null) => Animate(length, () => Opacity = opacity);
        public Task<bool> FadeToAsync(double opacity, uint length = 250, Easing? easing = null) => FadeTo(opacity, length, easing);
        public Task<bool> ScaleTo(double scale, uint length = 250, Easing? easing = null) => Animate(length, () => Scale = scale);
        public Task<bool> TranslateTo(double x, double y, uint length = 250, Easing? easing = null) => Animate(length, () => { TranslationX = x; TranslationY = y; });
        public Task<bool> TranslateToAsync(double x, double y, uint length = 250, Easing? easing = null) => TranslateTo(x, y, length, easing);
        public Task<bool> RelRotateToAsync(double drotation, uint length = 250, Easing? easing = null)
        {
            var target = Rotation + drotation;
            return Animate(length, () => Rotation = target);
        }

        /// <summary>
        /// The name is ignored and every running animation on this element is aborted, unlike MAUI,
        /// which aborts only the animation with that name.
        /// </summary>
        public void AbortAnimation(string name)
        {
            foreach (var animation in _animations.ToList())
                animation.Cancel();
        }

        /// <summary>An animation ends after its length at its target value; an aborted one ends early where it is.</summary>
        private async Task<bool> Animate(uint length, Action finish)
        {
            var cancel = new CancellationTokenSource();
            _animations.Add(cancel);
            try
            {
                await UiLoop.BusyDelay(length);
                if (cancel.IsCancellationRequested)
                    return true;
                finish();
                return false;
            }
            finally
            {
                _animations.Remove(cancel);
            }
        }
    }

    public interface IGestureRecognizer { }

    public class TappedEventArgs(object? parameter) : EventArgs
    {
        public object? Parameter { get; } = parameter;
    }

    public sealed class TapGestureRecognizer : IGestureRecognizer
    {
        public ICommand? Command { get; set; }
        public event EventHandler<TappedEventArgs>? Tapped;

        internal void SendTapped(View view)
        {
            // The command and the Tapped arguments always get null because there is no
            // CommandParameter here. MAUI passes the recognizer's CommandParameter to both.
            if (Command?.CanExecute(null) != false)
                Command?.Execute(null);
            Tapped?.Invoke(view, new TappedEventArgs(null));
        }
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
    }

    /// <summary>A list of child views that sets each child's parent as it is added.</summary>
    public sealed class ChildList(Element owner) : Collection<IView>
    {
        /// <summary>
        /// Removing a child, or replacing one through SetItem, leaves the old child's parent set,
        /// unlike MAUI, which unparents children that leave a layout.
        /// </summary>
        protected override void InsertItem(int index, IView item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item as Element);
        }

        protected override void SetItem(int index, IView item)
        {
            base.SetItem(index, item);
            owner.Adopt(item as Element);
        }
    }

    public abstract class Layout : View
    {
        protected Layout() => Children = new ChildList(this);

        public IList<IView> Children { get; }
        public Thickness Padding { get; set; }
        public override IEnumerable<Element> LogicalChildren => Children.OfType<Element>();

        public void Add(IView child) => Children.Add(child);
    }

    public abstract class StackBase : Layout
    {
        public double Spacing { get; set; }
    }

    public class VerticalStackLayout : StackBase { }

    public class HorizontalStackLayout : StackBase { }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    public class Grid : Layout
    {
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }

        public void Add(IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject bindable)
            {
                SetColumn(bindable, column);
                SetRow(bindable, row);
            }
            Children.Add(view);
        }

        public static void SetColumn(BindableObject view, int value) => view.Attached["Grid.Column"] = value;
        public static void SetRow(BindableObject view, int value) => view.Attached["Grid.Row"] = value;
        public static void SetColumnSpan(BindableObject view, int value) => view.Attached["Grid.ColumnSpan"] = value;
    }

    public class FlexLayout : Layout
    {
        public FlexDirection Direction { get; set; }
        public FlexWrap Wrap { get; set; }
        public FlexAlignItems AlignItems { get; set; }
        public FlexJustify JustifyContent { get; set; }

        public static void SetBasis(BindableObject view, FlexBasis value) => view.Attached["FlexLayout.Basis"] = value;
        public static void SetGrow(BindableObject view, float value) => view.Attached["FlexLayout.Grow"] = value;
    }

    public class ContentView : View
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

        public Thickness Padding { get; set; }
        public override IEnumerable<Element> LogicalChildren => _content == null ? [] : [_content];
    }

    public class Border : ContentView
    {
        public Brush? Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public IShape? StrokeShape { get; set; }
    }

    public class ScrollView : ContentView
    {
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        /// <summary>
        /// The offsets are set at once without clamping to the content size, the animated flag is
        /// ignored and no Scrolled event is raised, unlike MAUI.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            ScrollX = x;
            ScrollY = y;
            return Task.CompletedTask;
        }
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<string?>("Text", null);

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get; set; }
        public double FontSize { get; set; } = 14;
        public string? FontFamily { get; set; }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public TextTransform TextTransform { get; set; }
        public TextDecorations TextDecorations { get; set; }
        public Thickness Padding { get; set; }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<string?>("Text", null);

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get; set; }
        public Color? BorderColor { get; set; }
        public double BorderWidth { get; set; }
        public double FontSize { get; set; } = 14;
        public string? FontFamily { get; set; }
        public int CornerRadius { get; set; }
        public Thickness Padding { get; set; }
        public LineBreakMode LineBreakMode { get; set; }
        public ICommand? Command { get; set; }
        public event EventHandler? Clicked;

        internal void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            // The command always gets null and IsEnabled is not checked, unlike MAUI, which passes
            // CommandParameter and reacts to a click only while the button is enabled.
            if (Command?.CanExecute(null) != false)
                Command?.Execute(null);
        }
    }

    public class ImageSource
    {
        public string? File { get; init; }
        public static implicit operator ImageSource(string file) => new() { File = file };
        /// <summary>
        /// The stream function is never called and the source only records a placeholder file name,
        /// unlike MAUI, which keeps the function and opens the stream when the image loads.
        /// </summary>
        public static ImageSource FromStream(Func<Stream> stream) => new() { File = "(stream)" };
    }

    public class Image : View
    {
        public ImageSource? Source { get; set; }
        public Aspect Aspect { get; set; }
    }

    public class ImageButton : Image
    {
        public ICommand? Command { get; set; }
        public Thickness Padding { get; set; }
        public int CornerRadius { get; set; }
        public event EventHandler? Clicked;

        internal void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(null) != false)
                Command?.Execute(null);
        }
    }

    public class TextChangedEventArgs(string? oldTextValue, string? newTextValue) : EventArgs
    {
        public string? OldTextValue { get; } = oldTextValue;
        public string? NewTextValue { get; } = newTextValue;
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<string?>("Text", null, BindingMode.TwoWay,
            (bindable, old, value) => ((InputView)bindable).TextChanged?.Invoke(bindable, new TextChangedEventArgs((string?)old, (string?)value)));

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string? Placeholder { get; set; }
        public Color? PlaceholderColor { get; set; }
        public Color? TextColor { get; set; }
        public double FontSize { get; set; } = 14;
        public string? FontFamily { get; set; }
        public int MaxLength { get; set; } = int.MaxValue;
        public bool IsReadOnly { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public TextTransform TextTransform { get; set; }
        public event EventHandler<TextChangedEventArgs>? TextChanged;
    }

    public class Entry : InputView
    {
        public bool IsPassword { get; set; }
        public int CursorPosition { get; set; }
        public ReturnType ReturnType { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public event EventHandler? Completed;

        internal void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class Editor : InputView
    {
        public EditorAutoSizeOption AutoSize { get; set; }
    }

    public class CheckedChangedEventArgs(bool value) : EventArgs
    {
        public bool Value { get; } = value;
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create("IsChecked", false, BindingMode.TwoWay,
            (bindable, _, value) => ((CheckBox)bindable).CheckedChanged?.Invoke(bindable, new CheckedChangedEventArgs((bool)value!)));

        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty)!; set => SetValue(IsCheckedProperty, value); }
        public Color? Color { get; set; }
        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;
    }

    public class ToggledEventArgs(bool value) : EventArgs
    {
        public bool Value { get; } = value;
    }

    public class Switch : View
    {
        private bool _isToggled;

        public bool IsToggled
        {
            get => _isToggled;
            set
            {
                if (_isToggled == value)
                    return;
                _isToggled = value;
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }

        public event EventHandler<ToggledEventArgs>? Toggled;
    }

    public class DatePicker : View
    {
        public DateTime? Date { get; set; } = DateTime.Today;
        public string Format { get; set; } = "d";
        public Color? TextColor { get; set; }
        public double FontSize { get; set; } = 14;
    }

    public class ValueChangedEventArgs(double oldValue, double newValue) : EventArgs
    {
        public double OldValue { get; } = oldValue;
        public double NewValue { get; } = newValue;
    }

    public class Slider : View
    {
        private double _value;

        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;

        public double Value
        {
            get => _value;
            set
            {
                // Changing Minimum or Maximum later does not clamp Value again, unlike MAUI, which
                // coerces the value into range when either bound changes.
                var clamped = Math.Clamp(value, Minimum, Maximum);
                if (_value == clamped)
                    return;
                var old = _value;
                _value = clamped;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs(old, clamped));
            }
        }

        public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color? Color { get; set; }
    }

    public class BoxView : View
    {
        public Color? Color { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }

    public class GraphicsView : View
    {
        public IDrawable? Drawable { get; set; }
    }

    public class Command : ICommand
    {
        private readonly Action<object?> _execute;

        public Command(Action execute) => _execute = _ => execute();
        public Command(Action<object?> execute) => _execute = execute;

        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// CanExecute is always true and CanExecuteChanged is never raised, unlike MAUI's Command,
        /// which can take a canExecute function and raises the event from ChangeCanExecute.
        /// </summary>
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute(parameter);
    }

    public class DataTemplate
    {
        private readonly Func<object> _create;

        public DataTemplate(Func<object> create) => _create = create;
        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type)!) => Type = type;

        public Type? Type { get; }
        public object CreateContent() => _create();
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
        /// <summary>
        /// Setting Source loads nothing here, unlike MAUI, which reads the resources from the XAML
        /// file it names.
        /// </summary>
        public Uri? Source { get; set; }
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public interface IShape { }

    public class Shape : View, IShape
    {
        public Brush? Fill { get; set; }
        public Brush? Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public sealed class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }

    public sealed class Ellipse : Shape { }
}
