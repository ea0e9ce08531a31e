// Stand-in for MAUI's XAML inflation: loads an embedded .xaml at run time into the object that InitializeComponent
// is called on. It makes what the app reads: merged dictionaries by Source, ShellContents, named elements and their
// event handlers; a DataTemplate's content stays unbuilt until it is asked for. {OnPlatform} takes Default,
// {AppThemeBinding} takes Light.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

/// <summary>
/// Reads the embedded XAML resource whose normalized path matches, then walks its elements by
/// reflection: attributes become properties, attached properties or handlers bound to the root's
/// methods, and child elements become content or collection items.
/// </summary>
public static class XamlLoader
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
    private static readonly string[] MauiNamespaces = ["Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes", "Microsoft.Maui"];

    /// <summary>Called by the generated InitializeComponent with the XAML's path in the project.</summary>
    public static void Load(object root, string path)
    {
        var assembly = root.GetType().Assembly;
        var element = XDocument.Load(Open(assembly, path)).Root!;
        new Context(root, assembly, path).Apply(root, element);
    }

    private static Stream Open(Assembly assembly, string path)
    {
        var wanted = "xaml:" + Normalize(path);
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => Normalize(n).Equals(wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("XAML resource not found: " + path);
        return assembly.GetManifestResourceStream(name)!;
    }

    private static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Replace('\\', '/').Split('/'))
        {
            if (part == "..")
                parts.RemoveAt(parts.Count - 1);
            else if (part != "." && part != "")
                parts.Add(part);
        }
        return string.Join('/', parts);
    }

    private sealed class Context(object root, Assembly assembly, string path)
    {
        public void Apply(object target, XElement element)
        {
            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name == X + "Class")
                    continue;
                if (attribute.Name == X + "Name")
                {
                    if (root is Element named)
                        named.RegisterName(attribute.Value, target);
                    continue;
                }
                SetMember(target, attribute.Name.LocalName, attribute.Value, element);
            }

            foreach (var child in element.Elements())
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot > 0)
                {
                    SetPropertyElement(target, child.Name.LocalName[(dot + 1)..], child);
                    continue;
                }
                var value = Create(child);
                if (value != null)
                    AddContent(target, value);
            }
        }

        private object? Create(XElement element)
        {
            if (element.Name.LocalName == "DataTemplate")
                return Template(element);
            var type = ResolveType(element.Name.NamespaceName, element.Name.LocalName);
            // An element whose type cannot be found is dropped here, whereas MAUI raises a XAML
            // parse error.
            if (type == null)
                return null;
            var value = Activator.CreateInstance(type)!;
            if (value is ResourceDictionary dictionary && element.Attribute("Source") is { } source)
            {
                var sourcePath = Path.Combine(Path.GetDirectoryName(path) ?? "", source.Value);
                dictionary.Source = new Uri(source.Value, UriKind.Relative);
                new Context(dictionary, assembly, sourcePath).Apply(dictionary, XDocument.Load(Open(assembly, sourcePath)).Root!);
                return dictionary;
            }
            Apply(value, element);
            return value;
        }

        private DataTemplate Template(XElement element)
        {
            var content = element.Elements().FirstOrDefault();
            return new DataTemplate(() => content == null ? new ContentView() : Create(content)!);
        }

        private static void AddContent(object target, object value)
        {
            var name = target.GetType().GetCustomAttribute<ContentPropertyAttribute>()?.Name;
            switch (target)
            {
                case Layout layout:
                    layout.Children.Add((IView)value);
                    return;
                case ContentPage page:
                    page.Content = (View)value;
                    return;
                case ContentView view:
                    view.Content = (View)value;
                    return;
                case ResourceDictionary:
                    return;
            }
            if (name != null && target.GetType().GetProperty(name)?.GetValue(target) is IList list)
                list.Add(value);
        }

        private void SetPropertyElement(object target, string name, XElement element)
        {
            var property = target.GetType().GetProperty(name);
            if (property == null)
                return;
            foreach (var child in element.Elements())
            {
                var value = property.PropertyType == typeof(DataTemplate) ? Template(child) : Create(child);
                if (value == null)
                    continue;
                if (property.PropertyType.IsInstanceOfType(value) && property.CanWrite)
                    property.SetValue(target, value);
                else if (property.GetValue(target) is { } collection)
                    collection.GetType().GetMethod("Add", [value.GetType()])?.Invoke(collection, [value]);
            }
        }

        private void SetMember(object target, string name, string text, XElement element)
        {
            var dot = name.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType("", name[..dot]);
                var setter = owner?.GetMethod("Set" + name[(dot + 1)..], BindingFlags.Public | BindingFlags.Static);
                if (setter != null)
                    setter.Invoke(null, [target, Convert(text, setter.GetParameters()[1].ParameterType)]);
                return;
            }

            var type = target.GetType();
            var evt = type.GetEvent(name);
            if (evt != null)
            {
                var handler = root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException(root.GetType().Name, text);
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType!, root, handler));
                return;
            }

            var property = type.GetProperty(name);
            // An attribute naming a property the type lacks is skipped silently; MAUI reports it
            // as a XAML error.
            if (property == null)
                return;
            if (text.StartsWith('{'))
            {
                var (extension, args) = ParseExtension(text);
                switch (extension)
                {
                    case "DataTemplate":
                        var prefixed = args[""].Split(':');
                        var templateType = ResolveType(prefixed.Length > 1 ? element.GetNamespaceOfPrefix(prefixed[0])?.NamespaceName ?? "" : "", prefixed[^1])
                            ?? throw new TypeLoadException(args[""]);
                        property.SetValue(target, new DataTemplate(templateType));
                        return;
                    // MAUI picks the running platform's value and falls back to Default only when
                    // none matches, so platform-specific values are never used here.
                    case "OnPlatform":
                        text = args.GetValueOrDefault("Default", "");
                        break;
                    // MAUI applies the Dark value too and switches when the app theme changes;
                    // here the Light text is set once and never updated.
                    case "AppThemeBinding":
                        text = args.GetValueOrDefault("Light", "");
                        break;
                    // Only the path is read, so Mode, Converter, Source and any other Binding
                    // arguments are ignored, unlike MAUI.
                    case "Binding":
                        if (target is BindableObject bindable && type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) is BindableProperty bp)
                            bindable.SetBinding(bp, new Binding(args.GetValueOrDefault("", ".")));
                        return;
                    // StaticResource, DynamicResource, x:Static and any other extension leave the
                    // property unset, where MAUI resolves them.
                    default:
                        return;
                }
            }
            if (property.CanWrite)
                property.SetValue(target, Convert(text, property.PropertyType));
        }

        private Type? ResolveType(string xmlNamespace, string name)
        {
            if (xmlNamespace.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                var ns = xmlNamespace["clr-namespace:".Length..].Split(';')[0];
                return assembly.GetType(ns + "." + name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ns + "." + name)).FirstOrDefault(t => t != null);
            }
            return MauiNamespaces.Select(ns => typeof(XamlLoader).Assembly.GetType(ns + "." + name)).FirstOrDefault(t => t != null);
        }

        private (string Name, Dictionary<string, string> Args) ParseExtension(string text)
        {
            var body = text.Trim().TrimStart('{').TrimEnd('}').Trim();
            var space = body.IndexOf(' ');
            var name = space < 0 ? body : body[..space];
            var args = new Dictionary<string, string>();
            if (space > 0)
            {
                foreach (Match match in Regex.Matches(body[(space + 1)..], @"\s*(?:(\w+)\s*=\s*)?('([^']*)'|[^,]+)\s*(,|$)"))
                {
                    var value = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[2].Value.Trim();
                    args[match.Groups[1].Success ? match.Groups[1].Value : ""] = value;
                }
            }
            return (name, args);
        }
    }

    internal static object? Convert(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        var numbers = () => text.Split(',').Select(part => double.Parse(part.Trim(), CultureInfo.InvariantCulture)).ToArray();
        if (type == typeof(string) || type == typeof(object))
            return text;
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(Thickness))
        {
            var n = numbers();
            return n.Length switch { 1 => new Thickness(n[0]), 2 => new Thickness(n[0], n[1]), _ => new Thickness(n[0], n[1], n[2], n[3]) };
        }
        if (type == typeof(CornerRadius))
            return new CornerRadius(numbers()[0]);
        if (type == typeof(Color) || type == typeof(Brush))
        {
            var color = text.StartsWith('#') ? Color.FromArgb(text) : (Color)typeof(Colors).GetField(text)!.GetValue(null)!;
            return type == typeof(Brush) ? (Brush)color : color;
        }
        if (type == typeof(ImageSource))
            return (ImageSource)text;
        if (type == typeof(LayoutOptions))
            return typeof(LayoutOptions).GetField(text)!.GetValue(null);
        if (type == typeof(GridLength))
            return Length(text);
        if (type == typeof(ColumnDefinitionCollection))
            return new ColumnDefinitionCollection(text.Split(',').Select(part => new ColumnDefinition(Length(part))).ToArray());
        if (type == typeof(RowDefinitionCollection))
            return new RowDefinitionCollection(text.Split(',').Select(part => new RowDefinition(Length(part))).ToArray());
        if (type == typeof(Uri))
            return new Uri(text, UriKind.RelativeOrAbsolute);
        return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static GridLength Length(string text)
    {
        text = text.Trim();
        if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return GridLength.Auto;
        if (text.EndsWith('*'))
            return new GridLength(text.Length == 1 ? 1 : double.Parse(text[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
    }
}
