/*
 * Lays out an ItemsControl's items in a grid of fixed 86 × 80 cells that wraps to the available
 * width and scrolls only vertically, creating item containers only for the rows in view.
 * MeasureOverride does the main work: it derives the column count, extent and clamped offset,
 * removes containers outside the visible index range, and generates and measures the ones inside
 * it. ArrangeOverride then places each realized container by its item index, shifted up by
 * VerticalOffset. Every scrolling call ends in SetVerticalOffset, which clamps the offset and
 * invalidates measure so the next pass realizes the new rows; any items change discards all
 * containers and returns to the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RenroTo;

public sealed class IconVirtualizingPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Every cell has this size; all row, column and offset arithmetic depends on it, and each
    /// container is measured to exactly this size.
    /// </summary>
    private const double itemWidth = 86, itemHeight = 80;
    /// <summary>
    /// Recomputed in each measure pass and reused by arrange, BringIndexIntoView and MakeVisible;
    /// it is kept at 1 or more so dividing by it is always valid.
    /// </summary>
    private int columns = 1;
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    /// <summary>
    /// Extent width equals viewport width and horizontal offset is fixed at 0, so a ScrollViewer
    /// never offers horizontal scrolling; the horizontal IScrollInfo methods are empty for the same
    /// reason.
    /// </summary>
    public double ExtentWidth => ViewportWidth;
    public double ExtentHeight { get; private set; }
    public double ViewportWidth { get; private set; }
    public double ViewportHeight { get; private set; }
    public double HorizontalOffset => 0;
    public double VerticalOffset { get; private set; }
    public ScrollViewer? ScrollOwner { get; set; }
    protected override Size MeasureOverride(Size availableSize)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        int count = itemsOwner?.Items.Count ?? 0;
        // An unbounded width falls back to the current ActualWidth, but never less than one cell.
        ViewportWidth = double.IsInfinity(availableSize.Width) ? Math.Max(itemWidth, ActualWidth) : availableSize.Width;
        // A 300-wide viewport gives (int)(300 / 86) = 3 columns; with 10 items the extent below is
        // ceil(10 / 3) × 80 = 320.
        columns = Math.Max(1, (int)(ViewportWidth / itemWidth));
        ExtentHeight = Math.Ceiling(count / (double)columns) * itemHeight;
        // An unbounded height makes the viewport the whole extent, so every row is realized.
        ViewportHeight = double.IsInfinity(availableSize.Height) ? ExtentHeight : availableSize.Height;
        // Re-clamped here because a resize or a smaller item count can leave the old offset past
        // the last row.
        VerticalOffset = Math.Clamp(VerticalOffset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        ScrollOwner?.InvalidateScrollInfo();
        int firstRow = (int)(VerticalOffset / itemHeight);
        int lastRow = (int)Math.Ceiling((VerticalOffset + ViewportHeight) / itemHeight);
        int firstIndex = firstRow * columns;
        // With offset 100 and viewport height 200, firstRow is 1 and lastRow is ceil(300 / 80) =
        // 4, so items 3 through min(9, 4 × 3 − 1) = 9 are kept; with no items lastIndex is −1 and
        // nothing is generated.
        int lastIndex = Math.Min(count - 1, lastRow * columns - 1);
        int childCount = InternalChildren.Count;
        var generator = ItemContainerGenerator;
        // Walks backwards so removing a child does not shift the slots of children not yet
        // visited.
        for (int child = childCount - 1; child >= 0; child--)
        {
            var position = new GeneratorPosition(child, 0);
            int itemIndex = generator.IndexFromGeneratorPosition(position);
            if (itemIndex < firstIndex || itemIndex > lastIndex)
            {
                generator.Remove(position, 1);
                RemoveInternalChildRange(child, 1);
            }
        }
        if (firstIndex <= lastIndex)
        {
            var position = generator.GeneratorPositionFromIndex(firstIndex);
            // Offset 0 means the item already has a container at Index; otherwise the position
            // lies after the realized child at Index, so new containers go just after it.
            int insertIndex = position.Offset == 0 ? position.Index : position.Index + 1;
            // Passing true lets containers kept by the loop above be returned with isNew false
            // instead of being created again.
            using (generator.StartAt(position, GeneratorDirection.Forward, true))
                for (int itemIndex = firstIndex; itemIndex <= lastIndex; itemIndex++, insertIndex++)
                {
                    // insertIndex advances for reused and new containers alike, keeping
                    // InternalChildren in item order.
                    var child = (UIElement)generator.GenerateNext(out bool isNew);
                    if (isNew)
                    {
                        InsertInternalChild(insertIndex, child);
                        generator.PrepareItemContainer(child);
                    }
                    child.Measure(new Size(itemWidth, itemHeight));
                }
        }
        return new Size(ViewportWidth, ViewportHeight);
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        for (int child = 0; child < InternalChildren.Count; child++)
        {
            // Position comes from the item index, not the child slot: index 7 in three columns is
            // column 1, row 2, so x 86 and y 160 minus VerticalOffset.
            int index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(child, 0));
            InternalChildren[child].Arrange(new Rect(
                (index % columns) * itemWidth,
                (index / columns) * itemHeight - VerticalOffset,
                itemWidth,
                itemHeight));
        }

        return finalSize;
    }
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // Any collection change drops every container and the scroll position; the next measure
        // pass regenerates the visible rows from the top.
        ItemContainerGenerator.RemoveAll();
        RemoveInternalChildRange(0, InternalChildren.Count);
        VerticalOffset = 0;
        InvalidateMeasure();
    }

    protected override void BringIndexIntoView(int index)
    {
        var itemsOwner = ItemsControl.GetItemsOwner(this);
        if (index < 0 || index >= itemsOwner.Items.Count)
            return;

        // Scrolls only as far as needed: a row above the viewport is aligned to its top edge, a
        // row below to its bottom edge.
        double rowTop = (index / columns) * itemHeight;
        if (rowTop < VerticalOffset)
            SetVerticalOffset(rowTop);
        else if (rowTop + itemHeight > VerticalOffset + ViewportHeight)
            SetVerticalOffset(rowTop + itemHeight - ViewportHeight);
        // Runs the layout pass now so the container for the index exists when this returns.
        UpdateLayout();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        // Climbs to the panel's direct child, which is the item container; a visual not inside
        // this panel yields Rect.Empty.
        DependencyObject child = visual;
        while (child is not null && VisualTreeHelper.GetParent(child) != this)
            child = VisualTreeHelper.GetParent(child);
        if (child is not UIElement element)
            return Rect.Empty;
        int index = InternalChildren.IndexOf(element);
        if (index < 0)
            return Rect.Empty;
        int itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(index, 0));
        BringIndexIntoView(itemIndex);
        // Computed after scrolling, the result is the item's whole cell in viewport coordinates,
        // cut to the visible area.
        var rect = new Rect(
            (itemIndex % columns) * itemWidth,
            (itemIndex / columns) * itemHeight - VerticalOffset,
            itemWidth,
            itemHeight);
        rect.Intersect(new Rect(0, 0, ViewportWidth, ViewportHeight));
        return rect;
    }

    public void SetVerticalOffset(double offset)
    {
        // NaN is ignored, and an unchanged offset returns early, so no extra measure pass is
        // queued.
        if (double.IsNaN(offset))
            return;
        offset = Math.Clamp(offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        if (VerticalOffset == offset)
            return;
        VerticalOffset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    public void LineUp() => SetVerticalOffset(VerticalOffset - itemHeight);
    public void LineDown() => SetVerticalOffset(VerticalOffset + itemHeight);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
    /// <summary>
    /// One wheel step moves three rows, 240 units.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - itemHeight * 3);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + itemHeight * 3);
    public void SetHorizontalOffset(double offset) { }
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
}
