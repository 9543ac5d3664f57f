using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalnoRia.Core.Windows.Drawing;
using DrawingIcon = System.Drawing.Icon;

namespace ZalnoRia.Core.WPF;

public static class ImageExtensions
{
    /// <summary>
    /// Frees the HBITMAP returned by GetHbitmap, which the managed bitmap does not release.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Converts the specified image data into a BitmapImage.
    /// </summary>
    /// <param name="imageData">The image data.</param>
    /// <returns></returns>
    public static BitmapImage? ToImage(this byte[] imageData)
    {
        // Null or empty input gives null instead of a decoding exception.
        if (imageData == null || imageData.Length == 0) return null;
        var bitmapImage = new BitmapImage();
        using (var memoryStream = new MemoryStream(imageData))
        {
            memoryStream.Position = 0;

            bitmapImage.BeginInit();
            bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            // OnLoad decodes the whole image during EndInit, which is what lets the stream be
            // disposed when the using block ends.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = null;
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
        }
        // we can freeze the image so it can be used throughout the app
        bitmapImage.Freeze();
        return bitmapImage;
    }

    public static byte[]? ToBytes(this BitmapImage image)
    {
        // Only images created from a stream have a StreamSource. URI-based images give null.
        if (image?.StreamSource == null)
        {
            return null;
        }
        // A MemoryStream source yields its whole content, even after it has been closed.
        if (image.StreamSource is MemoryStream memoryStream)
        {
            return memoryStream.ToArray();
        }
        // Other streams are read from their current position. Disposing the reader also
        // disposes StreamSource.
        using var reader = new BinaryReader(image.StreamSource);
        return reader.ReadBytes((int)reader.BaseStream.Length);
    }

    /// <summary>
    /// Converts a BitmapSource into a byte array using a specified encoder.
    /// </summary>
    /// <param name="imageSource">The image source.</param>
    /// <param name="encoder">The encoder (e.g., PngBitmapEncoder).</param>
    /// <returns>A byte array representing the image.</returns>
    public static byte[] ToBytes(this BitmapSource imageSource, BitmapEncoder encoder = null)
    {
        if(encoder == null)
        {
            encoder = new PngBitmapEncoder(); // Default to PNG
        }

        using (var stream = new MemoryStream())
        {
            // A BitmapEncoder can be saved only once, so each call needs a fresh encoder instance.
            encoder.Frames.Add(BitmapFrame.Create(imageSource));
            encoder.Save(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Gets the image from the clipboard as a byte array if available.
    /// </summary>
    /// <param name="clipboardData">The clipboard data.</param>
    /// <param name="encoder">The encoder (e.g., PngBitmapEncoder).</param>
    /// <returns>A byte array representing the image, or null if no image is found.</returns>
    public static byte[] GetClipboardImageAsBytes(this IDataObject clipboardData, BitmapEncoder encoder = null)
    {
        // Returns null when the data object is null or holds no BitmapSource.
        if (clipboardData?.GetDataPresent(typeof(BitmapSource)) == true)
        {
            if (clipboardData.GetData(typeof(BitmapSource)) is BitmapSource bitmapSource)
            {
                if (encoder == null)
                {
                    encoder = new PngBitmapEncoder(); // Default to PNG
                }
                return bitmapSource.ToBytes(encoder);
            }
        }
        return null;
    }

    public static BitmapImage? ToImage(this string imagePath)
    {
        if (string.IsNullOrEmpty(imagePath))
        {
            return null;
        }

        // Relative URIs are accepted and are resolved only when the image loads.
        if (!Uri.TryCreate(imagePath, UriKind.RelativeOrAbsolute, out var uri))
        {
            throw new ArgumentException("Invalid image uri.", nameof(imagePath));
        }

        // No CacheOption or Freeze is set, so loading follows the defaults and the image stays
        // bound to the creating thread.
        BitmapImage bitmapImage = new();
        bitmapImage.BeginInit();
        bitmapImage.UriSource = uri;
        bitmapImage.EndInit();

        return bitmapImage;
    }

    public static BitmapSource? ToImageSource(this DrawingIcon icon)
    {
        var bitmap = icon.ToBitmap();
        var hBitmap = bitmap.GetHbitmap();

        // Copies the pixels into a WPF-owned BitmapSource, so the HBITMAP can be deleted right
        // after.
        var wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

        // SetLastError on the import lets Win32Exception pick up the failure code.
        if (!DeleteObject(hBitmap)) throw new Win32Exception();

        return wpfBitmap;
    }

    public static BitmapSource? GetImageFromIconFile(this string file, bool smallIcon, int index = 0, bool isDirectory = false)
    {
        // The icon handle is valid only inside the using block, so the BitmapSource is built
        // before disposal. A zero handle gives null.
        using (var icon = new IconEx(file, smallIcon, index, false))
        {
           return icon.IconHandle == IntPtr.Zero ? null : Imaging.CreateBitmapSourceFromHIcon(
                icon.IconHandle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
