/*
 * Hosts the launcher's main window, which draws the home banner and popular cards, filters icon
 * items for the search panel, and drives the equalizer combo box and the volume mixer popup. Every
 * launch, banner link and statistics event leaves through the delegates given to the constructor,
 * and the three events report home and icon list activity outward. A one-second timer, running
 * only while the window is visible, rotates the banner and feeds banner view observations. Closing
 * stops the timer and closes the owned taskbar window, volume popup and icon window.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenroTo;

/// <summary>
/// The launcher window: the home screen of banners and popular games, the icon list and its
/// search, the EQ presets, the volume mixer and the taskbar entry. Global creates it and trades
/// the messages; this window only calls back through the actions it is given.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The order here must match the presetNames array in ApplyLanguage, because names are assigned
    /// to combo items by index.
    /// </summary>
    private static readonly EqualizerSettings[] equalizerPresets =
    [
        LauncherEqualizerPresets.Basic,
        LauncherEqualizerPresets.Footsteps,
        LauncherEqualizerPresets.BassBoost,
        LauncherEqualizerPresets.TrebleBoost,
        LauncherEqualizerPresets.VocalBoost,
        LauncherEqualizerPresets.SpeechBoost,
        LauncherEqualizerPresets.Soft,
    ];

    private readonly Action<ushort, string> launchGame;
    private readonly Action<string> launchCustomIcon;
    private readonly Action refreshIcons;
    private readonly Action<string> openBanner;
    private readonly Func<LauncherStatisticsEvent, bool> sendStatistics;
    /// <summary>
    /// The home presentation gets its random numbers and its millisecond clock as delegates rather
    /// than reading them itself.
    /// </summary>
    private readonly LauncherHomePresentation home = new(Random.Shared.Next, () => Environment.TickCount64);
    private readonly LauncherBannerViewState bannerView = new();
    private readonly IReadOnlyList<PopularIcon> popularIcons = PopularIconLoader.Load();
    private readonly DispatcherTimer timer;
    private readonly VolumeMixerPopup volumePopup;
    private TaskbarWindow? taskbarWindow;
    private IconWindow? iconWindow;
    private IReadOnlyList<IconItem> iconItems = [];
    private EqualizerSettings currentEqualizerSettings = LauncherEqualizerPresets.Basic;
    private bool selectingEqualizer;

    public MainWindow(
        Action<string> log,
        Action<ushort, string> launchGame,
        Action<string> launchCustomIcon,
        Action refreshIcons,
        Action<string> openBanner,
        Func<LauncherStatisticsEvent, bool> sendStatistics)
    {
        this.launchGame = launchGame;
        this.launchCustomIcon = launchCustomIcon;
        this.refreshIcons = refreshIcons;
        this.openBanner = openBanner;
        this.sendStatistics = sendStatistics;
        InitializeComponent();

        // Items are added with only a Tag; their visible names come from ApplyLanguage, which
        // indexes into Items, so this loop must run before ApplyLanguage is called below.
        foreach (var preset in equalizerPresets) equalizerComboBox.Items.Add(new ComboBoxItem { Tag = preset });
        // The popup must exist before ApplyLanguage runs, since that method calls
        // volumePopup.SetLanguage.
        volumePopup = new VolumeMixerPopup { PlacementTarget = volumeButton, Log = log };
        // The launcher stays out of the taskbar; this borderless window out of sight gives it its
        // button there.
        taskbarWindow = new TaskbarWindow(ActivateLauncher)
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            Width = 1,
            Height = 1,
            Left = -32000,
            Top = -32000,
        };
        // Clearing the text raises TextChanged, and ShowSearch then collapses the panel because
        // the text is empty.
        searchPanel.HideRequested += (_, _) => searchTextBox.Clear();
        searchPanel.LaunchRequested += Launch;
        // The timer is not started here; Window_IsVisibleChanged starts it when the window is
        // shown and stops it when hidden.
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += Timer_Tick;
        ApplyLanguage();
        DrawHome();
    }

    public event Action? HomeLanguageChanged;
    public event Action? HomeBannerChanged;
    public event Action? IconListRequested;

    internal Action<EqualizerSettings> ApplyEqualizer { get; set; } = _ => { };

    /// <summary>
    /// Setting this also moves the combo box selection, with SelectionChanged suppressed so the
    /// preset is not applied or saved again.
    /// </summary>
    internal EqualizerSettings CurrentEqualizerSettings
    {
        get => currentEqualizerSettings;
        set
        {
            currentEqualizerSettings = value;
            SelectEqualizer(value);
        }
    }

    internal IReadOnlyList<string> RequiredHomeImageFileNames => home.RequiredImageFileNames;

    internal void SetHomeContent(LauncherConfiguration configuration, IReadOnlyDictionary<string, ImageSource> images)
    {
        home.SetContent(configuration, images);
        DrawHome();
    }

    /// <summary>
    /// The open icon window is refreshed and the search rerun, so both show the new list at once.
    /// </summary>
    internal void SetIconItems(IReadOnlyList<IconItem> items)
    {
        iconItems = items;
        iconWindow?.SetItems(items);
        ShowSearch();
    }

    /// <summary>
    /// The home is redrawn and HomeLanguageChanged raised only when the presentation reports a
    /// change, but the window texts are always reapplied.
    /// </summary>
    internal void SetDefaultLanguage(string language)
    {
        if (home.SetLanguage(language))
        {
            DrawHome();
            HomeLanguageChanged?.Invoke();
        }
        ApplyLanguage();
    }

    /// <summary>
    /// Tells that a launch failed: a custom icon's (message 6) or a game's (message 5).
    /// </summary>
    internal void ShowGameLaunchError(bool customIcon) => MessageWindow.Show(this, customIcon
        ? Text("바로 가기를 실행하지 못했습니다.", "Could not open the shortcut.", "Không thể mở lối tắt.", "无法打开快捷方式。", "無法開啟捷徑。", "Не удалось открыть ярлык.")
        : Text("게임을 실행하지 못했습니다.", "Could not launch the game.", "Không thể khởi chạy trò chơi.", "无法启动游戏。", "無法啟動遊戲。", "Не удалось запустить игру."));

    /// <summary>
    /// On this path CloseOwnedWindows runs twice, here and again from OnClosed; the icon and
    /// taskbar windows are nulled after closing, so the second pass skips them.
    /// </summary>
    internal void CloseForShutdown()
    {
        CloseOwnedWindows();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        CloseOwnedWindows();
        base.OnClosed(e);
    }

    private void CloseOwnedWindows()
    {
        timer.Stop();
        taskbarWindow?.CloseForShutdown();
        taskbarWindow = null;
        volumePopup.CloseForShutdown();
        iconWindow?.Close();
        iconWindow = null;
    }

    private string Text(string kor, string eng, string vie, string chs, string cht, string rus) =>
        Syravan.LauncherLanguages.Pick(home.Language, kor, eng, vie, chs, cht, rus);

    private void ApplyLanguage()
    {
        allGamesButton.Content = Text("전체 게임", "All games", "Tất cả trò chơi", "全部游戏", "全部遊戲", "Все игры");
        searchHintText.Text = Text("검색", "Search", "Tìm kiếm", "搜索", "搜尋", "Поиск");
        popularText.Text = Text("인기 게임", "Popular games", "Trò chơi phổ biến", "热门游戏", "熱門遊戲", "Популярные игры");
        equalizerText.Text = Text("이퀄라이저", "Equalizer", "Bộ cân bằng", "均衡器", "等化器", "Эквалайзер");
        volumeButton.Content = Text("볼륨", "Volume", "Âm lượng", "音量", "音量", "Громкость");
        string[] presetNames =
        [
            Text("기본", "Basic", "Cơ bản", "默认", "預設", "Базовый"),
            Text("발소리", "Footsteps", "Tiếng bước chân", "脚步声", "腳步聲", "Шаги"),
            Text("저음 강화", "Bass boost", "Tăng âm trầm", "低音增强", "低音增強", "Усиление басов"),
            Text("고음 강화", "Treble boost", "Tăng âm cao", "高音增强", "高音增強", "Усиление высоких"),
            Text("보컬 강화", "Vocal boost", "Tăng giọng hát", "人声增强", "人聲增強", "Усиление вокала"),
            Text("대화 강화", "Speech boost", "Tăng lời thoại", "语音增强", "語音增強", "Усиление речи"),
            Text("부드럽게", "Soft", "Êm dịu", "柔和", "柔和", "Мягкий"),
        ];
        // With seven presets and seven names, index 2 pairs BassBoost with its name; a mismatch in
        // order or count would mislabel presets or throw.
        for (var index = 0; index < presetNames.Length; index++) ((ComboBoxItem)equalizerComboBox.Items[index]).Content = presetNames[index];
        volumePopup.SetLanguage(home.Language);
        // An open icon window takes its title from the button text just set above.
        if (iconWindow is not null) iconWindow.Title = (string)allGamesButton.Content;
    }

    /// <summary>
    /// Draws the banner and the popular cards. Until a configuration arrives the popular area shows
    /// the bundled popular icons.
    /// </summary>
    private void DrawHome()
    {
        var banner = home.Banner;
        bannerImage.Source = banner?.Image;
        // With no banner, or a banner whose LinkUrl is empty, the comparison is false and the
        // cursor reverts to the default.
        bannerButton.Cursor = banner?.Configuration.LinkUrl.Length > 0 ? Cursors.Hand : null;
        popularPanel.Children.Clear();
        if (home.Configuration is null)
        {
            foreach (var icon in popularIcons)
            {
                var name = icon.GetName(home.Language);
                // The bundled cards launch by icon id with the name in the current language and
                // send no statistics; a language change redraws them.
                popularPanel.Children.Add(PopularCard(name, icon.Image, () => launchGame(icon.Id, name)));
            }
            return;
        }
        foreach (var card in home.Popular)
        {
            var game = card.Configuration;
            popularPanel.Children.Add(PopularCard(game.Title, card.Image, () =>
            {
                launchGame(game.GameId, game.Title);
                // The game id is formatted with the invariant culture so the statistics value does
                // not depend on the user's locale.
                sendStatistics(new(home.Language, "popular", game.GameId.ToString(CultureInfo.InvariantCulture), "click"));
            }));
        }
    }

    /// <summary>
    /// A card shows its image, or its title while the image is not ready.
    /// </summary>
    private static Button PopularCard(string title, ImageSource? image, Action open)
    {
        var button = new Button
        {
            Margin = new Thickness(4),
            Height = 96,
            ToolTip = title,
            Content = image is null
                ? new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new Image { Source = image, Stretch = Stretch.Uniform },
        };
        button.Click += (_, _) => open();
        return button;
    }

    private void BannerButton_Click(object sender, RoutedEventArgs e)
    {
        // A click on a banner with no link still counts: the statistics event is sent whether or
        // not a URL is opened.
        if (home.Banner?.Configuration is not { } banner) return;
        if (banner.LinkUrl.Length != 0) openBanner(banner.LinkUrl);
        sendStatistics(new(home.Language, "banner", banner.BannerId, "click"));
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // The banner rotates only when it is due and the mouse has moved since the last rotation.
        if (GetCursorPos(out var cursor) && home.TryRotateBanner(cursor.X, cursor.Y))
        {
            DrawHome();
            HomeBannerChanged?.Invoke();
        }

        var banner = home.Banner;
        // The view state is updated on every tick with the current round, language and banner id,
        // and an empty id when there is no banner.
        bannerView.SetBanner(home.BannerSelectionRound, home.Language, banner?.Configuration.BannerId ?? string.Empty, banner?.Image is not null);
        // The visibility sampling, with its native calls, runs only while the view state asks for
        // an observation, and a statistics event is sent only when Observe returns one.
        if (bannerView.NeedsObservation && bannerView.Observe(IsBannerVisible()) is { } view) sendStatistics(view);
    }

    /// <summary>
    /// Samples the banner image at its four corners, inset, and its centre (index 2), in screen
    /// pixels, with the top-level window at each point.
    /// </summary>
    private bool IsBannerVisible()
    {
        // PointToScreen throws when the image is not connected to a PresentationSource, so that
        // check and the others must precede the sampling.
        var canDisplay = IsVisible && WindowState != WindowState.Minimized && bannerImage.IsVisible && PresentationSource.FromVisual(bannerImage) is not null;
        if (!canDisplay) return false;
        const double inset = 4;
        var (width, height) = (bannerImage.ActualWidth, bannerImage.ActualHeight);
        // For a 600 by 200 image the samples are (4,4), (596,4), (300,100), (4,196) and (596,196).
        Point[] samples = [new(inset, inset), new(width - inset, inset), new(width / 2, height / 2), new(inset, height - inset), new(width - inset, height - inset)];
        var points = new (int X, int Y)[samples.Length];
        var windows = new nint[samples.Length];
        for (var index = 0; index < samples.Length; index++)
        {
            var point = bannerImage.PointToScreen(samples[index]);
            points[index] = ((int)point.X, (int)point.Y);
            // GetAncestor with the root flag turns whatever child window lies under each point
            // into its top-level window, so it can be compared with this window's handle.
            windows[index] = GetAncestor(WindowFromPoint(new NativePoint { X = points[index].X, Y = points[index].Y }), GetAncestorRoot);
        }
        // The screen bounds come from the primary display's width and height.
        return LauncherBannerVisibility.IsVisible(
            canDisplay,
            points,
            (0, 0, GetSystemMetrics(SmCxScreen), GetSystemMetrics(SmCyScreen)),
            windows,
            new WindowInteropHelper(this).Handle);
    }

    private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The hidden taskbar window follows the launcher's visibility, so its taskbar button is
        // shown only while the launcher is.
        if (IsVisible)
        {
            taskbarWindow?.Show();
            timer.Start();
        }
        else
        {
            timer.Stop();
            taskbarWindow?.Hide();
        }
    }

    private void ActivateLauncher()
    {
        Show();
        // A minimized window is restored first, since Show alone leaves it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void AllGamesButton_Click(object sender, RoutedEventArgs e)
    {
        IconListRequested?.Invoke();
        // The icon window is created once and reused: HideRequested only hides it, and the Closed
        // handler clears the field only if it still refers to this same window.
        if (iconWindow is null)
        {
            var window = new IconWindow(refreshIcons) { Owner = this, Title = (string)allGamesButton.Content };
            window.HideRequested += (_, _) => window.Hide();
            window.LaunchRequested += Launch;
            window.Closed += (_, _) =>
            {
                if (iconWindow == window) iconWindow = null;
            };
            iconWindow = window;
        }
        iconWindow.SetItems(iconItems);
        iconWindow.Show();
        iconWindow.Activate();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        searchHintText.Visibility = searchTextBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowSearch();
    }

    /// <summary>
    /// The search panel covers the home area while the search box holds text, with the items whose
    /// name contains it, ignoring case.
    /// </summary>
    private void ShowSearch()
    {
        var text = searchTextBox.Text;
        if (text.Length == 0)
        {
            searchPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // The match is a case-insensitive substring test, so "tab" finds "Tabletop"; the filtered
        // result is copied to an array before it is handed over.
        searchPanel.SetItems(iconItems.Where(item => item.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).ToArray());
        searchPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A game (no path) launches by its id; a custom icon by its file.
    /// </summary>
    private void Launch(IconItem item)
    {
        // Items with a null Path are games and launch by id; any other item launches its file.
        if (item.Path is null) launchGame(item.Id, item.Name);
        else launchCustomIcon(item.Path);
    }

    private void VolumeButton_Click(object sender, RoutedEventArgs e) => volumePopup.IsOpen = true;

    private void EqualizerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag ignores changes made by SelectEqualizer, and the pattern also skips a cleared
        // selection.
        if (selectingEqualizer || equalizerComboBox.SelectedItem is not ComboBoxItem { Tag: EqualizerSettings preset }) return;
        try
        {
            // The preset is applied before it is saved, so a failing apply leaves the saved
            // settings untouched; the catch then reselects the last working preset.
            ApplyEqualizer(preset);
            preset.Save();
            CurrentEqualizerSettings = preset;
        }
        catch (Exception exception)
        {
            MessageWindow.Show(this, exception.Message);
            SelectEqualizer(currentEqualizerSettings);
        }
    }

    /// <summary>
    /// Selects the preset with the same settings, or none when the settings match no preset.
    /// </summary>
    private void SelectEqualizer(EqualizerSettings value)
    {
        selectingEqualizer = true;
        // Presets are matched by value on Enabled, GainDb and every band, and FirstOrDefault
        // yields null when none matches, which clears the selection.
        equalizerComboBox.SelectedItem = equalizerComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(item =>
            item.Tag is EqualizerSettings preset && preset.Enabled == value.Enabled && preset.GainDb == value.GainDb && preset.Bands.SequenceEqual(value.Bands));
        selectingEqualizer = false;
    }

    /// <summary>
    /// The root flag for GetAncestor and the screen width and height indexes for GetSystemMetrics.
    /// </summary>
    private const uint GetAncestorRoot = 2;
    private const int SmCxScreen = 0, SmCyScreen = 1;

    /// <summary>
    /// Laid out as two sequential ints to match the Win32 POINT the user32 calls expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
