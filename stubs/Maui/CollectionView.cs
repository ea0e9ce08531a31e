// Stand-in for MAUI's CollectionView: one item view per item of ItemsSource, made from ItemTemplate with the item
// as its BindingContext, rebuilt on collection changes; selection raises SelectionChanged.
using System.Collections;
using System.Collections.Specialized;

namespace Microsoft.Maui.Controls;

public enum SelectionMode { None, Single, Multiple }
public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
public enum ItemsLayoutOrientation { Vertical, Horizontal }

public interface IItemsLayout { }

public sealed class LinearItemsLayout(ItemsLayoutOrientation orientation) : IItemsLayout
{
    public ItemsLayoutOrientation Orientation { get; } = orientation;
    public double ItemSpacing { get; set; }
}

public class SelectionChangedEventArgs(IReadOnlyList<object> previous, IReadOnlyList<object> current) : EventArgs
{
    public IReadOnlyList<object> PreviousSelection { get; } = previous;
    public IReadOnlyList<object> CurrentSelection { get; } = current;
}

public class ItemsViewScrolledEventArgs : EventArgs
{
    public int FirstVisibleItemIndex { get; init; }
}

public class CollectionView : View
{
    private IEnumerable? _itemsSource;
    private DataTemplate? _itemTemplate;
    private object? _selectedItem;
    private object? _emptyView;
    private readonly List<View> _itemViews = new();

    public IEnumerable? ItemsSource
    {
        get => _itemsSource;
        set
        {
            if (_itemsSource is INotifyCollectionChanged old)
                old.CollectionChanged -= OnCollectionChanged;
            _itemsSource = value;
            if (value is INotifyCollectionChanged observable)
                observable.CollectionChanged += OnCollectionChanged;
            Rebuild();
        }
    }

    public DataTemplate? ItemTemplate
    {
        get => _itemTemplate;
        set
        {
            _itemTemplate = value;
            Rebuild();
        }
    }

    public object? EmptyView
    {
        get => _emptyView;
        set
        {
            _emptyView = value;
            Adopt(value as Element);
        }
    }

    public SelectionMode SelectionMode { get; set; }
    public IItemsLayout? ItemsLayout { get; set; }
    public ItemSizingStrategy ItemSizingStrategy { get; set; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<ItemsViewScrolledEventArgs>? Scrolled;

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (Equals(_selectedItem, value))
                return;
            var previous = _selectedItem;
            _selectedItem = value;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(previous == null ? [] : [previous], value == null ? [] : [value]));
        }
    }

    /// <summary>The item views now shown, one per item.</summary>
    public IReadOnlyList<View> ItemViews => _itemViews;

    public IReadOnlyList<object> Items => _itemsSource?.Cast<object>().ToList() ?? [];

    public override IEnumerable<Element> LogicalChildren => _itemViews;

    /// <summary>
    /// Nothing scrolls in this stub; it only raises Scrolled with the target index as the first
    /// visible index, unlike MAUI, which scrolls and reports the range actually visible.
    /// </summary>
    public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) =>
        Scrolled?.Invoke(this, new ItemsViewScrolledEventArgs { FirstVisibleItemIndex = index });

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_itemTemplate == null)
            return;
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null && e.NewStartingIndex >= 0 && e.NewStartingIndex <= _itemViews.Count)
        {
            var index = e.NewStartingIndex;
            foreach (var item in e.NewItems)
                _itemViews.Insert(index++, MakeView(item));
            return;
        }
        if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0 && e.OldItems != null)
        {
            _itemViews.RemoveRange(e.OldStartingIndex, Math.Min(e.OldItems.Count, _itemViews.Count - e.OldStartingIndex));
            return;
        }
        Rebuild();
    }

    private void Rebuild()
    {
        // This stub makes a view for every item at once, where MAUI creates item views only as
        // they are brought into view.
        _itemViews.Clear();
        if (_itemsSource == null || _itemTemplate == null)
            return;
        foreach (var item in _itemsSource)
            _itemViews.Add(MakeView(item));
    }

    private View MakeView(object? item)
    {
        var view = (View)_itemTemplate!.CreateContent();
        view.BindingContext = item;
        view.Parent = this;
        return view;
    }
}
