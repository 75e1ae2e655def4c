/*
 * Backs the icon list panel. SetItems starts an image retry on every item it receives, then
 * rebinds the list only when the sequence differs. Close-button clicks are forwarded as
 * HideRequested and double-clicks as LaunchRequested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenroTo;

public partial class IconSearchPanel
{
    private IReadOnlyList<IconItem> currentItems = [];
    public event System.EventHandler? HideRequested;
    public event System.Action<IconItem>? LaunchRequested;

    public IconSearchPanel()
    {
        InitializeComponent();
    }

    public void SetItems(IEnumerable<IconItem> items)
    {
        var newItems = items as IReadOnlyList<IconItem> ?? items.ToArray();
        for (var n = 0; n < newItems.Count; ++n)
            _ = newItems[n].RetryImageAsync();

        // Skip no-op updates rebuilding the ListBox.
        if (currentItems.SequenceEqual(newItems)) return;

        currentItems = newItems;
        iconListBox.ItemsSource = newItems;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.HideRequested?.Invoke(this, System.EventArgs.Empty);
    }

    private void IconListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a selected IconItem is forwarded; a double-click with nothing selected does
        // nothing.
        if (this.iconListBox.SelectedItem is IconItem item) this.LaunchRequested?.Invoke(item);
    }
}
