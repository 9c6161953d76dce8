/*
 * Turns a bound file path into a 32×32 image of the file's associated Windows icon for WPF. Each
 * result is cached per path, ignoring case, for the life of the process.
 */
using System.Drawing;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelreFen.App;

public sealed class ExecutableIconConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, ImageSource?> IconCache = new(StringComparer.OrdinalIgnoreCase);
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path)) return null;

        // GetOrAdd may run LoadIcon more than once for one path under concurrent calls, but only
        // one result is kept. Null results are cached too, so a path that failed once is not tried
        // again.
        return IconCache.GetOrAdd(path, LoadIcon);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;

    private static ImageSource? LoadIcon(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var icon = Icon.ExtractAssociatedIcon(path);
            if (icon == null) return null;

            var image = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // Freezing makes the bitmap read-only, so the cached image can be shared across
            // threads and elements.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any failure during extraction or conversion gives no icon instead of breaking the
            // binding.
            return null;
        }
    }
}
