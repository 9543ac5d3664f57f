// Stand-in for MahApps.Metro.IconPacks, which is not served: the icon-pack base types that
// QI.IconPacks builds on, written from their callers. Icons are SVG path data looked up by kind.
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MahApps.Metro.IconPacks
{
    /// <summary>Names an icon pack's source and licence.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MetaDataAttribute(string name, string projectUrl, string licenseUrl) : Attribute
    {
        public string Name { get; } = name;
        public string ProjectUrl { get; } = projectUrl;
        public string LicenseUrl { get; } = licenseUrl;
    }

    /// <summary>A control that draws one icon of a pack from its path data.</summary>
    public abstract class PackIconControlBase : Control
    {
        private static readonly DependencyPropertyKey DataPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Data), typeof(string), typeof(PackIconControlBase), new PropertyMetadata(null));

        public static readonly DependencyProperty DataProperty = DataPropertyKey.DependencyProperty;

        /// <summary>The SVG path data of the current kind.</summary>
        public string? Data
        {
            get => (string?)GetValue(DataProperty);
            protected set => SetValue(DataPropertyKey, value);
        }

        protected internal abstract void SetKind<TKind>(TKind iconKind);

        protected abstract void UpdateData();
    }

    /// <summary>Path data of every kind of an icon pack, read from the embedded "…Resources.Icons.json" (kind name → path) of the pack's assembly.</summary>
    public static class PackIconDataFactory<TEnum> where TEnum : struct, Enum
    {
        public static Lazy<IDictionary<TEnum, string>> DataIndex { get; } = new(Create);

        private static IDictionary<TEnum, string> Create()
        {
            var assembly = typeof(TEnum).Assembly;
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("Resources.Icons.json", StringComparison.OrdinalIgnoreCase));
            using var stream = resource is null ? null : assembly.GetManifestResourceStream(resource);
            var byName = stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
            return byName
                .Where(entry => Enum.TryParse<TEnum>(entry.Key, out _))
                .ToDictionary(entry => Enum.Parse<TEnum>(entry.Key), entry => entry.Value);
        }
    }

    /// <summary>A markup extension that gives an icon control.</summary>
    public abstract class BasePackIconExtension : MarkupExtension
    {
        public double? Width { get; set; }

        public double? Height { get; set; }
    }

    public static class PackIconExtensionHelper
    {
        public static PackIconControlBase GetPackIcon<TPack, TKind>(this BasePackIconExtension extension, TKind kind)
            where TPack : PackIconControlBase, new()
        {
            var pack = new TPack();
            pack.SetKind(kind);
            if (extension.Width is { } width)
                pack.Width = width;
            if (extension.Height is { } height)
                pack.Height = height;
            return pack;
        }
    }

    /// <summary>A markup extension that gives an icon as an image, filled with Brush.</summary>
    public abstract class BasePackIconImageExtension : MarkupExtension
    {
        public Brush? Brush { get; set; }

        protected abstract string GetPathData(object iconKind);

        protected Transform GetTransformGroup(object kind) => new TransformGroup();

        protected ImageSource CreateImageSource(object kind, Brush brush) => IconImage.Create(GetPathData(kind), brush);
    }

    public interface IPackIconCursorExtension
    {
        Point HotSpot { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        double StrokeThickness { get; set; }
        Brush StrokeBrush { get; set; }
    }

    /// <summary>Turns an icon's path into a mouse cursor.</summary>
    public static class PackIconCursorHelper
    {
        public static double DefaultWidth => 32;

        public static double DefaultHeight => 32;

        public static double DefaultStrokeThickness => 1;

        public static Brush DefaultBrush => Brushes.Black;

        /// <summary>The path with the transforms applied, scaled to fit width × height.</summary>
        public static Geometry GetCursorGeometry(string? pathData, TransformGroup transform, double width, double height)
        {
            var geometry = Geometry.Parse(string.IsNullOrEmpty(pathData) ? "M0,0" : pathData).Clone();
            var bounds = geometry.Bounds;
            var group = new TransformGroup();
            group.Children.Add(transform);
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                var scale = Math.Min(width / bounds.Width, height / bounds.Height);
                group.Children.Add(new TranslateTransform(-bounds.X, -bounds.Y));
                group.Children.Add(new ScaleTransform(scale, scale));
            }
            geometry.Transform = group;
            return geometry;
        }

        /// <summary>Renders the geometry and wraps the PNG in a .cur file with the hot spot.</summary>
        public static Cursor GeometryToCursor(Geometry geometry, Brush? brush, Brush? strokeBrush, double strokeThickness, Point hotSpot)
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawGeometry(brush, strokeBrush is null ? null : new Pen(strokeBrush, strokeThickness), geometry);

            var bounds = geometry.Bounds;
            var size = (int)Math.Ceiling(Math.Max(1, Math.Max(bounds.Right, bounds.Bottom)));
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var png = new MemoryStream();
            encoder.Save(png);

            var cursor = new MemoryStream();
            var writer = new BinaryWriter(cursor);
            writer.Write((short)0); // reserved
            writer.Write((short)2); // cursor
            writer.Write((short)1); // one image
            writer.Write((byte)Math.Min(size, 255));
            writer.Write((byte)Math.Min(size, 255));
            writer.Write((short)0); // colours, reserved
            writer.Write((short)hotSpot.X);
            writer.Write((short)hotSpot.Y);
            writer.Write((int)png.Length);
            writer.Write(22); // image offset
            writer.Write(png.ToArray());
            cursor.Position = 0;
            return new Cursor(cursor);
        }
    }

    internal static class IconImage
    {
        /// <summary>The path filled with the brush as a frozen image; no path gives an empty image.</summary>
        internal static ImageSource Create(string? pathData, Brush brush)
        {
            var geometry = Geometry.Parse(string.IsNullOrEmpty(pathData) ? "M0,0" : pathData);
            var image = new DrawingImage(new GeometryDrawing(brush, null, geometry));
            image.Freeze();
            return image;
        }
    }
}

namespace MahApps.Metro.IconPacks.Converter
{
    /// <summary>A converter (usable as a markup extension) from an icon kind to an image filled with Brush.</summary>
    public abstract class PackIconKindToImageConverterBase : MarkupExtension, System.Windows.Data.IValueConverter
    {
        public Brush? Brush { get; set; }

        protected abstract string GetPathData(object iconKind);

        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => IconImage.Create(GetPathData(value), Brush ?? Brushes.Black);

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }
}
