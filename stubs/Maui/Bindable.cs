// Stand-in for MAUI's bindable objects, bindings and element tree, written from the app's calls.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Microsoft.Maui.Controls;

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

public sealed class BindableProperty
{
    private BindableProperty(string name, Type returnType, object? defaultValue, BindingMode mode, Action<BindableObject, object?, object?>? changed)
    {
        PropertyName = name;
        ReturnType = returnType;
        DefaultValue = defaultValue;
        DefaultBindingMode = mode;
        Changed = changed;
    }

    public string PropertyName { get; }
    public Type ReturnType { get; }
    public object? DefaultValue { get; }
    public BindingMode DefaultBindingMode { get; }
    internal Action<BindableObject, object?, object?>? Changed { get; }

    internal static BindableProperty Create<T>(string name, T defaultValue, BindingMode mode = BindingMode.OneWay, Action<BindableObject, object?, object?>? changed = null) =>
        new(name, typeof(T), defaultValue, mode, changed);
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
}

public sealed class Binding : BindingBase
{
    public Binding() { }

    public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null, object? converterParameter = null, string? stringFormat = null, object? source = null)
    {
        Path = path;
        Mode = mode;
        Converter = converter;
        ConverterParameter = converterParameter;
        StringFormat = stringFormat;
        Source = source;
    }

    public string Path { get; set; } = ".";
    public IValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
    public object? Source { get; set; }
}

/// <summary>A live binding of one target property: reads the source path, listens to INotifyPropertyChanged, writes back when TwoWay.</summary>
internal sealed class BindingExpression
{
    private readonly BindableObject _target;
    private readonly BindableProperty _property;
    private readonly Binding _binding;
    private INotifyPropertyChanged? _observed;
    private object? _source;
    private bool _applying;

    public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
    {
        _target = target;
        _property = property;
        _binding = binding;
    }

    private string Path => string.IsNullOrEmpty(_binding.Path) ? "." : _binding.Path;
    private BindingMode Mode => _binding.Mode == BindingMode.Default ? _property.DefaultBindingMode : _binding.Mode;

    public void Apply()
    {
        var source = _binding.Source ?? _target.BindingContext;
        if (!ReferenceEquals(source, _source))
        {
            if (_observed != null)
                _observed.PropertyChanged -= OnSourceChanged;
            _source = source;
            _observed = Path == "." ? null : source as INotifyPropertyChanged;
            if (_observed != null)
                _observed.PropertyChanged += OnSourceChanged;
        }

        object? value = source;
        if (Path != "." && source != null)
        {
            foreach (var part in Path.Split('.'))
            {
                // Only public properties are walked, one dotted segment at a time, so an indexer
                // path such as "Items[0]" resolves to null in this stub, unlike MAUI, which
                // supports indexers.
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            }
        }

        if (source == null)
            value = _property.DefaultValue;
        else if (_binding.Converter != null)
            value = _binding.Converter.Convert(value, _property.ReturnType, _binding.ConverterParameter, CultureInfo.CurrentCulture);
        if (_binding.StringFormat != null && source != null)
            value = string.Format(CultureInfo.CurrentCulture, _binding.StringFormat, value);
        if (_property.ReturnType == typeof(string) && value != null && value is not string)
            value = System.Convert.ToString(value, CultureInfo.CurrentCulture);
        if (value == null && _property.ReturnType.IsValueType)
            value = _property.DefaultValue;

        _applying = true;
        try
        {
            _target.SetValueCore(_property, value);
        }
        finally
        {
            _applying = false;
        }
    }

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the first path segment on the source re-apply the binding; for "A.B" a
        // change raised by A's own object is not heard in this stub, whereas MAUI listens at every
        // level.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Path.Split('.')[0])
            MainThreadApply();
    }

    private void MainThreadApply() => ApplicationModel.MainThread.BeginInvokeOnMainThread(Apply);

    public void TargetChanged(object? value)
    {
        // Writes back only for TwoWay, so OneWayToSource bindings never update the source in this
        // stub, unlike MAUI.
        if (_applying || Mode != BindingMode.TwoWay || _source == null || Path == ".")
            return;
        if (_binding.Converter != null)
            value = _binding.Converter.ConvertBack(value, typeof(object), _binding.ConverterParameter, CultureInfo.CurrentCulture);
        // A dotted path finds no property here, so nested TwoWay paths are not written back,
        // unlike MAUI.
        var property = _source.GetType().GetProperty(Path);
        if (property?.CanWrite == true)
            property.SetValue(_source, value);
    }

    public void Detach()
    {
        if (_observed != null)
            _observed.PropertyChanged -= OnSourceChanged;
        _observed = null;
    }
}

public abstract class BindableObject : INotifyPropertyChanged
{
    private readonly Dictionary<BindableProperty, object?> _values = new();
    private readonly Dictionary<BindableProperty, BindingExpression> _bindings = new();
    internal readonly Dictionary<string, object?> Attached = new();
    private object? _bindingContext;
    private object? _inheritedContext;
    private bool _hasOwnContext;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? BindingContextChanged;

    public Dispatching.IDispatcher Dispatcher => Dispatching.Dispatcher.Shared;

    public object? BindingContext
    {
        get => _hasOwnContext ? _bindingContext : _inheritedContext;
        set
        {
            _hasOwnContext = true;
            _bindingContext = value;
            ContextChanged();
        }
    }

    internal void SetInheritedContext(object? context)
    {
        if (ReferenceEquals(_inheritedContext, context))
            return;
        _inheritedContext = context;
        if (!_hasOwnContext)
            ContextChanged();
    }

    private void ContextChanged()
    {
        foreach (var binding in _bindings.Values.ToList())
            binding.Apply();
        OnBindingContextChanged();
        BindingContextChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnBindingContextChanged() { }

    public object? GetValue(BindableProperty property) => _values.TryGetValue(property, out var value) ? value : property.DefaultValue;

    public void SetValue(BindableProperty property, object? value)
    {
        SetValueCore(property, value);
        if (_bindings.TryGetValue(property, out var binding))
            binding.TargetChanged(value);
    }

    internal void SetValueCore(BindableProperty property, object? value)
    {
        var old = GetValue(property);
        if (Equals(old, value))
            return;
        _values[property] = value;
        property.Changed?.Invoke(this, old, value);
        OnPropertyChanged(property.PropertyName);
    }

    public void SetBinding(BindableProperty property, BindingBase binding)
    {
        if (_bindings.TryGetValue(property, out var old))
            old.Detach();
        // Only Binding is accepted; a MultiBinding or other BindingBase throws
        // InvalidCastException in this stub, while MAUI supports them.
        var expression = new BindingExpression(this, property, (Binding)binding);
        _bindings[property] = expression;
        expression.Apply();
    }

    public void ClearValue(BindableProperty property) => SetValue(property, property.DefaultValue);

    protected virtual void OnPropertyChanged(string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public static class BindableObjectExtensions
{
    public static void SetBinding(this BindableObject target, BindableProperty property, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null, string? stringFormat = null) =>
        target.SetBinding(property, new Binding(path, mode, converter, stringFormat: stringFormat));
}

public abstract class Element : BindableObject
{
    private Element? _parent;

    public Element? Parent
    {
        get => _parent;
        set
        {
            _parent = value;
            SetInheritedContext(value?.BindingContext);
        }
    }

    /// <summary>The elements directly below this one, for the tree walk and BindingContext inheritance.</summary>
    public virtual IEnumerable<Element> LogicalChildren => [];

    protected override void OnBindingContextChanged()
    {
        foreach (var child in LogicalChildren)
            child.SetInheritedContext(BindingContext);
    }

    internal void Adopt(Element? child)
    {
        if (child != null)
            child.Parent = this;
    }

    private readonly Dictionary<string, object> _names = new();

    internal void RegisterName(string name, object element) => _names[name] = element;

    /// <summary>An element named with x:Name in this element's XAML.</summary>
    public T? FindByName<T>(string name) where T : class => _names.TryGetValue(name, out var element) ? element as T : null;
}
