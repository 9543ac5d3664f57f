/*
 * Markup extension that yields a PackIconQI control for the chosen kind, handing this extension
 * and its Kind to the library helper that builds the icon.
 */
using System;
using System.Windows.Markup;

namespace FENDANIA.IconPacks
{
    [MarkupExtensionReturnType(typeof(PackIconQI))]
    public class PackIconExtension : MahApps.Metro.IconPacks.BasePackIconExtension
    {
        public PackIconExtension()
        { }

        public PackIconExtension(PackIconQIKind kind)
        {
            this.Kind = kind;
        }

        /// <summary>
        /// Maps the constructor's kind parameter onto this property for XAML writers.
        /// </summary>
        [ConstructorArgument("kind")]
        public PackIconQIKind Kind { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return MahApps.Metro.IconPacks.PackIconExtensionHelper.GetPackIcon<PackIconQI, PackIconQIKind>(this, this.Kind);
        }
    }
}
