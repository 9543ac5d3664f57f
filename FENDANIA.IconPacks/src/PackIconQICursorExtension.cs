/*
 * XAML markup extension that turns a PackIconQIKind into a mouse cursor. It reuses the image
 * extension's Kind and path lookup, scales the path geometry to Width and Height with the kind's
 * transform group, then renders it with the fill brush, optional stroke and hot spot into a
 * Cursor.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace FENDANIA.IconPacks
{
    /// <summary>
    /// MarkupExtension to use in XAML to reference an icon in the <see cref="PackIconQI"/>.
    /// </summary>
    /// <remarks>Sample usage: Cursor="{iconPacks:PackIconQICursor Kind=Apps}"</remarks>
    [MarkupExtensionReturnType(typeof(Cursor))]
    public class PackIconQICursorExtension : PackIconQIImageExtension, IPackIconCursorExtension
    {
        /// <inheritdoc />
        public double Width { get; set; } = PackIconCursorHelper.DefaultWidth;

        /// <inheritdoc />
        public double Height { get; set; } = PackIconCursorHelper.DefaultHeight;

        /// <inheritdoc />
        public double StrokeThickness { get; set; } = PackIconCursorHelper.DefaultStrokeThickness;

        /// <inheritdoc />
        public Point HotSpot { get; set; }

        /// <inheritdoc />
        public Brush StrokeBrush { get; set; }

        public PackIconQICursorExtension()
        {
            // Gives cursors the cursor helper's default fill rather than the black that the
            // inherited image path falls back to when Brush is null.
            this.Brush = PackIconCursorHelper.DefaultBrush;
        }

        /// <inheritdoc />
        public PackIconQICursorExtension(PackIconQIKind kind)
            : base(kind)
        {
            this.Brush = PackIconCursorHelper.DefaultBrush;
        }

        /// <inheritdoc />
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The cast throws InvalidCastException if the transform returned for the kind is not a
            // TransformGroup.
            var tg = (TransformGroup)this.GetTransformGroup(this.Kind);
            var geometry = PackIconCursorHelper.GetCursorGeometry(this.GetPathData(this.Kind), tg, this.Width, this.Height);

            // HotSpot is (0,0) and StrokeBrush is null unless set in markup.
            var cursorExtensionData = PackIconCursorHelper.GeometryToCursor(geometry, this.Brush, this.StrokeBrush, this.StrokeThickness, this.HotSpot);

            return cursorExtensionData;
        }
    }
}
