/*
 * Thin extension wrappers that forward image-to-bytes, bytes-to-image and image-to-icon
 * conversions to ImageHelper, which holds the actual encoding, decoding and resizing logic.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ZalnoRia.Core.Windows.Drawing;

public static class ImageExtensions
{
    public static byte[]? ToArray(this Image image, ImageFormat? imageFormat = null)
    {
        return ImageHelper.ToArray(image, imageFormat);
    }

    public static Image ToImage(this byte[] imageData)
    {
        return ImageHelper.ToImage(imageData);
    }
    
    public static Icon ToIcon(this Image img, int size, bool keepAspectRatio)
    {
        return ImageHelper.ToIcon(img, size, keepAspectRatio);
    }
}
