/*
 * Resizes images to a target width while keeping their proportions and capping the height. The
 * dimensions start at 64 and can be changed through SetDimensions or the properties. ScaleImage
 * reads them on each call and may overwrite MaxHeight. The load overloads decode from a file or
 * from bytes before scaling.
 */
using System.Drawing;

namespace ZalnoRia.Core.Windows.Drawing;

public class ScalableImage
{
    public ScalableImage()
    {
        MaxHeight = 64;

        DefaultHeight = 64;
        DefaultWidth = 64;
    }

    public int MaxHeight { get; set; }

    public int DefaultWidth { get; set; }

    public int DefaultHeight { get; set; }

    public void SetDimensions(int defaultWidth, int defaultHeight, int maxHeight)
    {
        DefaultWidth = defaultWidth;
        DefaultHeight = defaultHeight;
        MaxHeight = maxHeight;
    }

    public Image LoadAndScaleImage(string originalImagePath, float scale = 0)
    {
        // The result is a new Bitmap, so the original can be disposed here.
        using var originalImage = Image.FromFile(originalImagePath);
        var newImage = scale > 0 ? ScaleImage(originalImage, scale) : ScaleImage(originalImage);

        return newImage;
    }

    public Image LoadAndScaleImage(byte[] imageData, bool scale) => !scale ? imageData.ToImage() : ScaleImage(imageData.ToImage());

    //Resize image while maintaining original aspect ratio and limit the height to MaxHeight

    public Image ScaleImage(Image originalImage, float scale = 0, int overrideMaxHeight = 0)
    {
        if (originalImage is null) return new Bitmap(DefaultWidth, DefaultHeight);
        
        var newWidth = 0d;
        // A positive override replaces MaxHeight permanently for later calls.
        if (overrideMaxHeight > 0) MaxHeight = overrideMaxHeight;
        newWidth = scale > 0 ? (double)(scale * originalImage.Width) : DefaultWidth;
        var newHeight = originalImage.Height * newWidth / originalImage.Width;

        // Example: 200x100 scaled to DefaultWidth 64 gives height 32. With MaxHeight 20, the width
        // becomes 200*20/100 = 40 and the height becomes 20.
        if (MaxHeight > 0)
            if (newHeight > MaxHeight)
            {
                //Recalc Width
                newWidth = originalImage.Width * MaxHeight / originalImage.Height;
                newHeight = MaxHeight;
            }

        var newImage = new Bitmap(originalImage, (int)Math.Floor(newWidth), (int)Math.Floor(newHeight));

        return newImage;
    }
}
