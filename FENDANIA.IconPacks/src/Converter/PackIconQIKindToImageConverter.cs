using System.Windows.Data;
using MahApps.Metro.IconPacks;
using MahApps.Metro.IconPacks.Converter;

namespace FENDANIA.IconPacks.Converter
{
    /// <summary>
    /// Converter to convert <see cref="PackIconQIKind"/> to <see cref="System.Windows.Media.ImageSource"/>.
    /// </summary>
    /// <example>&lt;Image Source="{Binding ElementName=IcoBox, Path=SelectedItem, Converter={iconpacks:PackIconQIKindToImageConverter}}" /&gt;</example>
    public class PackIconQIKindToImageConverter : PackIconKindToImageConverterBase
    {
        /// <summary>
        /// Same lookup as the image extension, so a bound value that is not a PackIconQIKind
        /// converts to no path data instead of failing.
        /// </summary>
        protected override string GetPathData(object iconKind)
        {
            string pathData = null;

            if (iconKind is PackIconQIKind k)
            {
                // A kind missing from the data index leaves pathData null, so the base converter
                // gets no geometry for it.
                PackIconDataFactory<PackIconQIKind>.DataIndex.Value?.TryGetValue(k, out pathData);
            }

            return pathData;
        }
    }
}
