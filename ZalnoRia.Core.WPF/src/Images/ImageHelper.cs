using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF.Images;

public static class ImageHelper
{
    private static readonly HttpClient Http = new();

    /// <summary>An image compiled into an assembly as a resource, by its path in that assembly.</summary>
    public static ImageSource GetResourceImage(string assemblyName, string relativePath)
        => new BitmapImage(new Uri($"pack://application:,,,/{assemblyName};component/{relativePath.TrimStart('/')}"));

    /// <summary>
    /// Downloads an image and builds it on the dispatcher's thread; null for a blank address.
    /// Frozen, the image can be used from any thread.
    /// </summary>
    public static async Task<ImageSource?> GetImageFromUrlAsync(Dispatcher dispatcher, string? url, bool freeze)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var bytes = await Http.GetByteArrayAsync(url);
        return await dispatcher.InvokeAsync(() =>
        {
            var image = bytes.ToImage();
            if (freeze)
                image?.Freeze();
            return (ImageSource?)image;
        });
    }
}
