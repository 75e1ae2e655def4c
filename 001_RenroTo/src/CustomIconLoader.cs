using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroTo;

/// <summary>
/// The custom icons: the shortcuts and programs in a drive's RenroTo\CustomIcons folder.
/// </summary>
internal static class CustomIconLoader
{
    private const uint ShgfiIcon = 0x100, ShgfiLargeIcon = 0x0;

    /// <summary>
    /// An empty directory (no drive chosen) gives no items and is not missing; a folder that does
    /// not exist gives no items and is missing. Otherwise one item per shortcut (.lnk) or program
    /// (.exe) in the folder, by name: Path is the file to launch, LaunchPath the program whose icon
    /// is shown, and the item retries its image while that program is missing.
    /// </summary>
    public static IReadOnlyList<IconItem> Load(string? directory, out bool directoryMissing)
    {
        directoryMissing = false;
        if (string.IsNullOrEmpty(directory)) return [];
        if (!Directory.Exists(directory))
        {
            directoryMissing = true;
            return [];
        }

        var items = new List<IconItem>();
        foreach (var file in Directory.EnumerateFiles(directory)
            .Where(file => Path.GetExtension(file).ToLowerInvariant() is ".lnk" or ".exe")
            .Order(StringComparer.CurrentCultureIgnoreCase))
        {
            var launchPath = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? ReadShortcutTarget(file) ?? file : file;
            var image = LoadIcon(launchPath, out var missing);
            items.Add(new IconItem(0, Path.GetFileNameWithoutExtension(file), launchPath, image, new HashSet<ushort>(), file, missing));
        }
        return items;
    }

    /// <summary>
    /// The file's shell icon as a frozen image, or null when it cannot be read; missing tells that
    /// the file does not exist.
    /// </summary>
    public static ImageSource? LoadIcon(string path, out bool missing)
    {
        missing = !File.Exists(path);
        if (missing) return null;
        var info = new ShFileInfo();
        if (SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon) == 0 || info.Icon == 0) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is COMException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            DestroyIcon(info.Icon);
        }
    }

    /// <summary>
    /// The target of a shortcut, or null when it has none or cannot be read.
    /// </summary>
    private static string? ReadShortcutTarget(string shortcut)
    {
        object? link = null;
        try
        {
            link = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))!);
            ((IPersistFile)link!).Load(shortcut, 0);
            var target = new char[260];
            ((IShellLinkW)link).GetPath(target, target.Length, 0, 0);
            var path = new string(target, 0, Array.IndexOf(target, '\0') is var end and >= 0 ? end : target.Length);
            return path.Length == 0 ? null : path;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            return null;
        }
        finally
        {
            if (link is not null) Marshal.ReleaseComObject(link);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }

    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
    }

    /// <summary>
    /// The first method of IShellLinkW, the only one called.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] char[] file, int size, nint findData, uint flags);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
