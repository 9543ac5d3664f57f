/*
 * Markup extension that renders the icon path for Kind into an ImageSource, falling back to a
 * black fill when Brush is null.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace FENDANIA.IconPacks
{
    /// <summary>
    /// MarksupExtension to use in XAML to reference an icon in the <see cref="PackIconQI"/>.
    /// </summary>
    /// <remarks>Sample usage: Source="{iconPacks:PackIconQIImage Kind=Apps}"</remarks>
    [MarkupExtensionReturnType(typeof(ImageSource))]
    public class PackIconQIImageExtension : BasePackIconImageExtension
    {
        public PackIconQIImageExtension()
        { }

        public PackIconQIImageExtension(PackIconQIKind kind)
        {
            this.Kind = kind;
        }

        [ConstructorArgument("kind")]
        public PackIconQIKind Kind { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this.CreateImageSource(this.Kind, this.Brush ?? Brushes.Black);
        }

        /// <summary>
        /// The cursor extension calls this too; it returns null when the argument is not a
        /// PackIconQIKind, when the shared index is null, or when the kind has no entry.
        /// </summary>
        protected override string GetPathData(object iconKind)
        {
            string pathData = null;

            if (iconKind is PackIconQIKind k)
            {
                PackIconDataFactory<PackIconQIKind>.DataIndex.Value?.TryGetValue(k, out pathData);
            }

            return pathData;
        }

    }
}
