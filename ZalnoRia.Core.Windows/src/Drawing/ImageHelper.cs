/*
 * Converts between images, icons and encoded bytes, and renders counter bitmaps. CreateImage draws
 * a count as zero-padded white text on black, or returns a 1x1 transparent bitmap for -1.
 * GetImageBytes and ToArray encode into memory streams. ToPng scales an image to a given width
 * with proportional height and writes a PNG file. ToIcon draws an image into a square bitmap and
 * copies it into a standalone Icon before destroying the temporary handle.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ZalnoRia.Core.Windows.Drawing;

public static class ImageHelper
{
    public static Bitmap CreateImage(long count)
    {
        var label = count != -1 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;


        // A count of -1 yields an empty transparent 1x1 image instead of a label.
        if (count == -1)
        {
            var transp = new Bitmap(1, 1);
            using (var g = Graphics.FromImage(transp))
            {
                g.Clear(Color.Transparent);
                g.Save();
            }
            transp.MakeTransparent(Color.Transparent);
            return transp;
        }


        var foreColor = ColorTranslator.FromHtml("#ffffff");
        var backColor = ColorTranslator.FromHtml("#000000");
        // Example: count 42 becomes "00000042"; labels of eight or more characters are kept
        // unchanged.
        if (label.Length < 8) label = label.PadLeft(8, '0');
        var font = new Font("Courier", 10);

        SizeF size;
        // The text is measured on a throwaway bitmap so the final bitmap can be sized to fit it.
        using (var bitmapSize = new Bitmap(300, 20))
        {
            using (var g = Graphics.FromImage(bitmapSize))
            {
                size = g.MeasureString(label, font);
            }
        }

        // The extra 2 pixels leave a 1-pixel margin on each side, matching the draw offset of
        // (1,1).
        var bitmap = new Bitmap((int)size.Width + 2, (int)size.Height + 2);

        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(backColor);
            g.DrawString(label, font, new SolidBrush(foreColor), 1, 1);
            g.Save();
        }

        return bitmap;
    }

    public static byte[] GetImageBytes(Bitmap bitmap, bool autoDispose) => GetImageBytes(bitmap, autoDispose, ImageFormat.Gif);

    /// <summary>
    /// With autoDispose true the bitmap is disposed in finally even if Save throws, so the caller
    /// must not use it afterwards.
    /// </summary>
    public static byte[] GetImageBytes(Bitmap bitmap, bool autoDispose, ImageFormat imageFormat)
    {
        try
        {
            using var stream = new MemoryStream();

            bitmap.Save(stream, imageFormat);
            return stream.ToArray();
        }
        finally
        {
            if (autoDispose)
                bitmap.Dispose();
        }
    }

    /// <summary>
    /// Save the image (as is, no copy) to a new stream and return the byte representation of it.
    /// </summary>
    internal static byte[]? ToArray(Image image, ImageFormat? imageFormat = null)
    {
        if (image is null)
            return null;

        // Without an explicit format, the image is re-encoded in its own RawFormat.
        imageFormat ??= image.RawFormat;
        using var ms = new MemoryStream();
        image.Save(ms, imageFormat);
        return ms.ToArray();
    }    
    
    internal static Image ToImage(byte[] imageData)
    {
        // The stream is left open because Image.FromStream needs it for the lifetime of the
        // returned image.
        var ms = new MemoryStream(imageData);
        return Image.FromStream(ms);
    }
    
    public static void ToPng(Stream stream, string destinationFile, int width)
    {
        using var originalImage = Image.FromStream(stream);
        ToPng(originalImage, destinationFile, width);
    }

    public static void IconToPng(Stream stream, string destinationFile, int width)
    {
        using var originalImage = new Icon(stream);
        ToPng(originalImage.ToBitmap(), destinationFile, width);
    }

    internal static void ToPng(Image image, string destinationFile, int width)
    {
        // Integer arithmetic keeps the aspect ratio: a 400x300 image at width 100 gives
        // 100*300/400 = 75.
        var height = width * image.Height / image.Width;

        var newImage = image.GetThumbnailImage(width, height, null, IntPtr.Zero);

        // Any existing file is deleted first so the PNG replaces it.
        if (File.Exists(destinationFile)) File.Delete(destinationFile);
        newImage.Save(destinationFile, ImageFormat.Png);
    }

    internal static Icon ToIcon(Image img, int size, bool keepAspectRatio)
    {
        using var square = new Bitmap(size, size); // create new bitmap
        using var g = Graphics.FromImage(square); // allow drawing to it

        int x, y, w, h; //dimensions for new image

        // Without aspect preservation, or for a square source, the image is stretched over the
        // whole square.
        if (!keepAspectRatio || (img.Height == img.Width)) // just fill the square
        {
            x = y = 0; // set x and y to 0
            w = h = size; // set width and height to size
        }
        else  // work out the aspect ratio
        {
            var r = img.Width / (float)img.Height;

            // Example: a 200x100 image at size 32 gives r = 2, w = 32, h = 16, y = 8, centering it
            // vertically with empty bands above and below.
            if (r > 1) //w is greater
            {
                w = size;
                h = (int)(size / r);
                x = 0;
                y = (size - h) / 2;
            }
            else
            {
                // Example: a 100x200 image at size 32 gives r = 0.5, w = 16, x = 8, centering it
                // horizontally.
                w = (int)(size * r);
                h = size;
                y = 0;
                x = (size - w) / 2;
            }
        }

        //make the image shrink nicely
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        g.DrawImage(img, x, y, w, h); // draw new image on the bitmap
        g.Flush();

        // The icon is copied from a handle from GetHicon, so its pixels come from the square bitmap.
        var hIcon = square.GetHicon();
        try
        {
            using var temp = Icon.FromHandle(hIcon);
            return (Icon)temp.Clone();
        }
        finally
        {
            // The GetHicon handle is destroyed in every case; the returned clone does not depend
            // on it.
            IconEx.DestroyIcon(hIcon);
        }
    }
}
