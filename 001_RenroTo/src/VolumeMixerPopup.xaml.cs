/*
 * A popup volume mixer that shows a master control and one control per audio session on the
 * current output device. Opening the popup starts a mixer whose snapshots are posted to the
 * dispatcher and merged into the bound channel list; closing the popup disposes the mixer. A
 * generation counter discards snapshots queued by a mixer that has since been stopped or replaced.
 * Slider and mute changes flow from ChannelView through ChangeVolume to the mixer, which returns a
 * revision used to ignore snapshots older than the user's change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenroTo;

public partial class VolumeMixerPopup : Popup
{
    private readonly ObservableCollection<ChannelView> channels = new();
    private readonly ChannelView master;
    private AudioOutputDeviceManager.Mixer? mixer;
    private MixerSnapshot? snapshot;
    private int generation;
    private string language = Syravan.LauncherLanguages.DefaultKey;

    internal Action<string> Log { get; set; } = _ => { };

    public VolumeMixerPopup()
    {
        InitializeComponent();
        master = new ChannelView(string.Empty, ChangeVolume);
        masterControl.Content = master;
        sessionItems.ItemsSource = channels;
        SetLanguage(language);
    }

    /// <summary>
    /// Reapplies every visible string in the chosen language, including the labels of channels
    /// already listed, so it can be called at any time.
    /// </summary>
    internal void SetLanguage(string value)
    {
        language = value;
        titleText.Text = Text("볼륨 믹서", "Volume mixer", "Bộ trộn âm lượng", "音量混合器", "音量混音器", "Микшер громкости");
        var close = Text("닫기", "Close", "Đóng", "关闭", "關閉", "Закрыть");
        closeButton.ToolTip = close;
        System.Windows.Automation.AutomationProperties.SetName(closeButton, close);
        emptyText.Text = Text("소리를 재생하는 프로그램이\n여기에 표시됩니다.", "Apps that play audio\nappear here.", "Ứng dụng phát âm thanh\nsẽ xuất hiện ở đây.", "播放声音的应用\n将显示在这里。", "播放聲音的應用程式\n將顯示在這裡。", "Приложения со звуком\nпоявятся здесь.");
        master.SetLabels(Text("전체 볼륨", "Master volume", "Âm lượng tổng", "主音量", "主音量", "Общая громкость"), MuteText(master.Muted));
        foreach (var channel in channels) SetChannelLabels(channel);
        UpdateStatus();
    }

    private string Text(string kor, string eng, string vie, string chs, string cht, string rus) =>
        Syravan.LauncherLanguages.Pick(language, kor, eng, vie, chs, cht, rus);

    private string MuteText(bool muted) => !muted
        ? Text("음소거", "Mute", "Tắt tiếng", "静音", "靜音", "Выключить звук")
        : Text("음소거 해제", "Unmute", "Bật tiếng", "取消静音", "取消靜音", "Включить звук");

    private void SetChannelLabels(ChannelView channel) => channel.SetLabels(
        channel.SystemSounds ? Text("시스템 소리", "System sounds", "Âm thanh hệ thống", "系统声音", "系統音效", "Системные звуки") : channel.AppName,
        MuteText(channel.Muted));

    /// <summary>
    /// Called by a ChannelView after it has updated its own state, with an empty id meaning the
    /// master; the mute label is refreshed from that new state, and the returned revision (0
    /// without a mixer) becomes the view's pending revision.
    /// </summary>
    private long ChangeVolume(string id, float? volume, bool? muted)
    {
        var channel = id.Length == 0 ? master : channels.FirstOrDefault(item => item.Id == id);
        if (channel is not null) channel.MuteLabel = MuteText(channel.Muted);
        return mixer?.ChangeVolume(snapshot?.DeviceId ?? string.Empty, id, volume, muted) ?? 0;
    }

    internal void ApplySnapshot(MixerSnapshot value)
    {
        // A different device means the old sessions and pending revision no longer apply, so both
        // are reset before merging.
        if (snapshot?.DeviceId != value.DeviceId)
        {
            channels.Clear();
            master.ResetRevision();
        }
        snapshot = value;
        master.Update(value.Volume, value.Muted, value.Revision);
        master.SetLabels(Text("전체 볼륨", "Master volume", "Âm lượng tổng", "主音量", "主音量", "Общая громкость"), MuteText(master.Muted));

        var ids = value.Channels.Select(channel => channel.Id).ToHashSet(StringComparer.Ordinal);
        // Walking backwards keeps the remaining indices valid while sessions missing from the
        // snapshot are removed.
        for (var index = channels.Count - 1; index >= 0; index--)
        {
            if (!ids.Contains(channels[index].Id)) channels.RemoveAt(index);
        }

        // Inserting or moving items in place, rather than rebuilding the collection, reuses
        // existing ChannelView objects and leaves the list in snapshot order.
        for (var index = 0; index < value.Channels.Length; index++)
        {
            var entry = value.Channels[index];
            var channel = channels.FirstOrDefault(item => item.Id == entry.Id);
            if (channel is null)
            {
                channel = new ChannelView(entry.Id, ChangeVolume)
                {
                    AppName = entry.Name,
                    SystemSounds = entry.SystemSounds,
                    Icon = entry.Icon
                };
                channels.Insert(index, channel);
            }
            else if (channels.IndexOf(channel) != index) channels.Move(channels.IndexOf(channel), index);
            channel.Update(entry.Volume, entry.Muted, value.Revision);
            SetChannelLabels(channel);
        }
        // Width grows by 112 per channel over a base of 174, counts at least two slots and is
        // capped at 780: 3 channels give 510, while 6 would give 846 and are capped.
        panel.Width = Math.Min(780, 174 + Math.Max(2, channels.Count) * 112);
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Without a device id only the status text shows; its message tells apart loading (no
        // snapshot yet), a failed connection, and no device.
        var ready = !string.IsNullOrEmpty(snapshot?.DeviceId);
        mixerGrid.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        statusText.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        emptyText.Visibility = channels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        deviceText.Text = snapshot?.DeviceName ?? string.Empty;
        deviceText.ToolTip = deviceText.Text;
        statusText.Text = snapshot is null
            ? Text("볼륨을 불러오는 중…", "Loading volumes…", "Đang tải âm lượng…", "正在加载音量…", "正在載入音量…", "Загрузка громкости…")
            : snapshot.Failed
                ? Text("소리 장치에 연결하지 못했습니다. 다시 연결 중…", "Unable to connect to audio. Retrying…", "Không thể kết nối âm thanh. Đang thử lại…", "无法连接音频设备，正在重试…", "無法連線至音訊裝置，正在重試…", "Не удалось подключиться к аудиоустройству. Повторная попытка…")
                : Text("사용할 수 있는 출력 장치가 없습니다.", "No output device is available.", "Không có thiết bị đầu ra khả dụng.", "没有可用的输出设备。", "沒有可用的輸出裝置。", "Нет доступных устройств вывода.");
    }

    private void Popup_Opened(object? sender, EventArgs e)
    {
        // Capturing the incremented generation lets each queued callback detect that this mixer
        // was stopped or replaced before its snapshot ran.
        var current = ++generation;
        snapshot = null;
        channels.Clear();
        master.ResetRevision();
        UpdateStatus();
        mixer = new AudioOutputDeviceManager.Mixer(value =>
        {
            // Snapshots are marshalled to the dispatcher at Background priority, and nothing is
            // posted once the dispatcher has begun shutting down.
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (current == generation && IsOpen) ApplySnapshot(value);
            }));
        }, Log);
        Keyboard.Focus(closeButton);
    }

    internal void CloseForShutdown()
    {
        // Stopping directly releases the mixer even if the popup was not open; a repeated
        // StopMixer call finds mixer already null.
        IsOpen = false;
        StopMixer();
    }

    private void Popup_Closed(object? sender, EventArgs e) => StopMixer();

    private void StopMixer()
    {
        // Bumping generation first invalidates any snapshot the disposed mixer has already queued
        // on the dispatcher.
        generation++;
        mixer?.Dispose();
        mixer = null;
        snapshot = null;
        channels.Clear();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => IsOpen = false;

    private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        IsOpen = false;
        e.Handled = true;
        // Returns focus to the element the popup is placed against, so keyboard focus does not
        // stay inside the closed popup.
        PlacementTarget?.Focus();
    }

    private void SessionScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sessionScroll.ScrollableWidth <= 0) return;
        // Turns the vertical wheel into horizontal scrolling, only when there is something to
        // scroll: a Delta of +120 moves the offset 120 units left.
        sessionScroll.ScrollToHorizontalOffset(sessionScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Bindable state of one row. The Volume and Muted setters forward each change to the mixer and
    /// store the returned revision. Update applies mixer values without calling back, and skips
    /// snapshots whose revision is below the pending one, so a control does not jump back before
    /// the mixer has seen the change.
    /// </summary>
    internal sealed class ChannelView : INotifyPropertyChanged
    {
        private readonly Func<string, float?, bool?, long> change;
        private double volume;
        private bool muted;
        private string name = string.Empty;
        private string muteLabel = string.Empty;
        private long pendingRevision;

        public ChannelView(string id, Func<string, float?, bool?, long> change)
        {
            this.change = change;
            Id = id;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; }
        public string AppName { get; init; } = string.Empty;
        public bool SystemSounds { get; init; }
        public ImageSource? Icon { get; init; }
        public string IconGlyph => Id.Length == 0 ? "\uE767" : SystemSounds ? "\uE770" : "\uE7C3";
        public string MuteGlyph => muted ? "\uE74F" : volume == 0 ? "\uE992" : "\uE767";
        public string Name => name;
        public string MuteLabel { get => muteLabel; set { if (muteLabel == value) return; muteLabel = value; Notify(); } }

        public double Volume
        {
            get => volume;
            set
            {
                if (volume == value) return;
                volume = value;
                Notify(nameof(Volume));
                Notify(nameof(MuteGlyph));
                // Volume is held as 0–100 and sent as 0–1, so 35 becomes 0.35f.
                pendingRevision = change(Id, (float)(value / 100), null);
            }
        }

        public bool Muted
        {
            get => muted;
            set
            {
                if (muted == value) return;
                muted = value;
                Notify(nameof(Muted));
                Notify(nameof(MuteGlyph));
                pendingRevision = change(Id, null, value);
            }
        }

        /// <summary>
        /// Zero lets the next snapshot through, whatever its revision.
        /// </summary>
        internal void ResetRevision() => pendingRevision = 0;

        internal void SetLabels(string label, string mute)
        {
            if (name != label)
            {
                name = label;
                Notify(nameof(Name));
            }
            MuteLabel = mute;
        }

        internal void Update(float level, bool mute, long revision)
        {
            if (revision < pendingRevision) return;
            // Levels are rounded to whole percent, so 0.347 shows as 35, and small differences
            // below a percent raise no notifications.
            var nextVolume = Math.Round(level * 100);
            if (volume != nextVolume)
            {
                volume = nextVolume;
                Notify(nameof(Volume));
                Notify(nameof(MuteGlyph));
            }
            if (muted != mute)
            {
                muted = mute;
                Notify(nameof(Muted));
                Notify(nameof(MuteGlyph));
            }
        }

        private void Notify([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
