/*
 * Shows a modal dialog with a caller-supplied title, message and button text: the static Show
 * builds the window, sets its owner, and blocks until the OK button closes the window.
 */
using System.Windows;

namespace RenroTo;

public partial class MessageWindow : Window
{
    private MessageWindow(string message, string title, string okText)
    {
        InitializeComponent();
        Title = title;
        titleTextBlock.Text = title;
        messageTextBlock.Text = message;
        okButton.Content = okText;
    }

    public static void Show(Window? owner, string message, string title = "RenroTo", string okText = "확인")
    {
        var window = new MessageWindow(message, title, okText)
        {
            Owner = owner
        };
        window.ShowDialog();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
}
