/*
 * Lets the user set a server id, install and start SyravanService.exe as a Windows service, or
 * stop and remove it, all under App.serviceName. Buttons are enabled from the service's state when
 * the window loads, then rechecked every second, so they also follow changes made outside the
 * window. The actions share App.setting, and any nonzero wService result is shown as a Win32 error
 * code.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using wLibrary;

namespace SyravanServer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created on load and stopped on close; it stays null until the window has loaded.
    /// </summary>
    private DispatcherTimer? dispatcherTimer;

    public MainWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Sets the buttons at once instead of waiting a second for the first tick.
        refreshButtons();

        dispatcherTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        dispatcherTimer.Tick += (_, _) => refreshButtons();
        // DispatcherTimer ticks run on the UI thread, so refreshButtons can touch the controls
        // directly.
        dispatcherTimer.Start();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Stops the polling of the service state once the window is gone.
        dispatcherTimer?.Stop();
    }

    private void keyButton_Click(object sender, RoutedEventArgs e)
    {
        KeyWindow keyWindow = new()
        {
            Owner = this,
            key = App.setting._serverId
        };

        // A cancelled or closed dialog, false or null, changes nothing.
        if (!keyWindow.ShowDialog().GetValueOrDefault())
            return;

        // This compares the raw key, so a key that differs only in case is still saved,
        // uppercased.
        if (App.setting._serverId == keyWindow.key)
            return;

        // Stored uppercase, the same way Setting.load normalizes the id.
        App.setting._serverId = keyWindow.key?.ToUpperInvariant();
        App.setting.save();
        refreshButtons();
    }

    private void serviceInstallButton_Click(object sender, RoutedEventArgs e)
    {
        // The stop and uninstall results are ignored, so install proceeds whether or not the
        // service already exists.
        wService.stop(App.serviceName, true);
        wService.uninstall(App.serviceName);

        // The path is quoted so a base directory with spaces stays one argument, with
        // App.serviceArg after it.
        int result = wService.install(App.serviceName, App.serviceName, $"\"{Path.Combine(wCommon.baseDirectory, "SyravanService.exe")}\" {App.serviceArg}");
        if (result != 0)
        {
            showErrorMessageBox("서비스 설치 실패!", result);
            return;
        }

        result = wService.start(App.serviceName);
        if (result != 0)
        {
            showErrorMessageBox("서비스 시작 실패!", result);
            return;
        }

        refreshButtons();
        _ = wMessageBox.show(this, "서비스 설치 및 시작 완료!", "확인", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void serviceUninstallButton_Click(object sender, RoutedEventArgs e)
    {
        int result = wService.stop(App.serviceName, true);
        switch (result)
        {
            case 0:
            // A stop result of 0 or 1062 both lead to uninstall; any other code is reported as a
            // stop failure.
            case 1062:
                result = wService.uninstall(App.serviceName);
                if (result != 0)
                {
                    showErrorMessageBox("서비스 삭제 실패!", result);
                    return;
                }

                refreshButtons();
                _ = wMessageBox.show(this, "서비스 중지 및 삭제 완료!", "확인", MessageBoxButton.OK, MessageBoxImage.Information);
                break;

            default:
                showErrorMessageBox("서비스 중지 실패!", result);
                break;
        }
    }

    private void refreshButtons()
    {
        wService.ServiceState serviceState = wService.getState(App.serviceName);
        // Any state other than these three leaves the buttons as they were.
        switch (serviceState)
        {
            case wService.ServiceState.Stopped:
            case wService.ServiceState.NotInstalled:
                keyButton.IsEnabled = true;

                // Installation requires a server id; removal only an installed, stopped service.
                if (string.IsNullOrEmpty(App.setting._serverId))
                {
                    serviceInstallButton.IsEnabled = false;
                }
                else
                {
                    serviceInstallButton.IsEnabled = true;
                }
                serviceUninstallButton.IsEnabled = serviceState == wService.ServiceState.Stopped;
                break;

            case wService.ServiceState.Running:
                // While running, the key and install are locked and only stop-and-remove is
                // offered.
                keyButton.IsEnabled = false;
                serviceInstallButton.IsEnabled = false;
                serviceUninstallButton.IsEnabled = true;
                break;
        }
    }

    private void showErrorMessageBox(string message, int errorCode)
    {
        // Win32Exception supplies the system's message text for the code, shown after the code
        // itself.
        _ = wMessageBox.show(this, $"{message}\r\n\r\n{errorCode} : {new Win32Exception(errorCode).Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
