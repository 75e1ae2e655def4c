/*
 * Holds one bindable launcher icon whose image can be loaded later. When it is constructed with
 * needsImageRetry, RetryImageAsync loads the icon from LaunchPath on the thread pool. When an
 * image arrives, it raises change notifications for Image and InitialVisibility so bound views
 * swap the initial letter for the picture.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RenroTo;

public sealed class IconItem : INotifyPropertyChanged
{
    private bool needsImageRetry;
    private bool loadingImage;

    public IconItem(ushort id, string name, string? launchPath, ImageSource? image, IReadOnlySet<ushort> categoryIds, string? path, bool needsImageRetry)
    {
        this.Id = id;
        this.Name = name;
        // Takes the first text element rather than the first char, so a surrogate pair or
        // combining sequence stays whole; an empty name gives an empty initial.
        this.Initial = name.Length == 0 ? string.Empty : System.Globalization.StringInfo.GetNextTextElement(name);
        this.LaunchPath = launchPath;
        this.Image = image;
        this.CategoryIds = categoryIds;
        this.Path = path;
        this.needsImageRetry = needsImageRetry;
    }

    public IReadOnlySet<ushort> CategoryIds
    {
        get;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ushort Id
    {
        get;
    }

    public ImageSource? Image
    {
        get;
        private set;
    }

    public Visibility InitialVisibility => this.Image is null ? Visibility.Visible : Visibility.Hidden;

    public string Name
    {
        get;
    }

    public string Initial
    {
        get;
    }

    public string? LaunchPath
    {
        get;
    }

    public string? Path
    {
        get;
    }

    internal async Task RetryImageAsync()
    {
        // Returns at once when no retry is pending, a load is already running or there is no path,
        // so repeated calls from SetItems are cheap.
        if (!needsImageRetry || loadingImage || this.LaunchPath is null) return;

        this.loadingImage = true;
        try
        {
            var (image, missing) = await Task.Run(() =>
            {
                var image = CustomIconLoader.LoadIcon(this.LaunchPath, out var missing);
                return (image, missing);
            });
            // A still-missing file keeps the retry pending for the next call; an exception does
            // the same below.
            needsImageRetry = missing;
            if (image is null) return;

            this.Image = image;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InitialVisibility)));
        }
        catch
        {
            needsImageRetry = true;
        }
        finally
        {
            this.loadingImage = false;
        }
    }
}
