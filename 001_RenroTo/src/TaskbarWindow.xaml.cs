/*
 * A window that hands control to the launcher through the supplied callback whenever it is
 * activated or asked to close; closing is cancelled unless CloseForShutdown has first set the flag
 * that lets Close go through.
 */
using System.ComponentModel;
using System.Windows;

namespace RenroTo;

public partial class TaskbarWindow : Window
{
    private readonly Action activateLauncher;
    private bool closeAllowed;

    public TaskbarWindow(Action activateLauncher)
    {
        this.activateLauncher = activateLauncher;
        InitializeComponent();
    }

    internal void CloseForShutdown()
    {
        closeAllowed = true;
        Close();
    }

    private void Window_Activated(object sender, EventArgs e) => activateLauncher();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (closeAllowed) return;
        e.Cancel = true;
        activateLauncher();
    }
}
