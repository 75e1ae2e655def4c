/*
 * Shows IconItem entries in a list box and passes user actions to its owner: the close button
 * raises HideRequested, a double-click on the selected item raises LaunchRequested, and F5
 * anywhere in the window runs the refresh callback given to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenroTo;

public partial class IconWindow : Window
{
    private readonly Action refreshIcons;

    public IconWindow(Action refreshIcons)
    {
        this.refreshIcons = refreshIcons;
        InitializeComponent();
    }

    public event EventHandler? HideRequested;
    public event Action<IconItem>? LaunchRequested;

    public void SetItems(IEnumerable<IconItem> items)
    {
        // Copies the sequence into a list, so the list box holds a snapshot until the next call
        // replaces it.
        iconListBox.ItemsSource = items.ToList();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => HideRequested?.Invoke(this, EventArgs.Empty);

    private void IconListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (iconListBox.SelectedItem is IconItem item)
            LaunchRequested?.Invoke(item);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F5)
            return;

        refreshIcons();
        e.Handled = true;
    }
}
