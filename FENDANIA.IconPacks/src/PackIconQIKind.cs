/*
 * Enumerates the icons that PackIconQI and its markup extensions can show; each member is a key
 * into the shared path-data index, and its Description carries a label, mostly the icon's
 * hyphenated name followed by aliases and categories. None comes first, so it is value 0 and the
 * default of the Kind property, and the control treats it as no icon.
 */
using System.ComponentModel;

namespace FENDANIA.IconPacks
{
    /// <summary>
    /// Members have no explicit values, so each one's number follows its position; inserting or
    /// reordering members renumbers every member after it, which affects anything that stores kinds
    /// as integers.
    /// </summary>
    public enum PackIconQIKind
    {
        /// <summary>
        /// UpdateData skips the lookup for None and sets Data to null.
        /// </summary>
        [Description("Empty placeholder")] None,

        /// <summary>
        /// XAML refers to kinds by member name, as in Kind=Apps, so renaming a member breaks such
        /// markup.
        /// </summary>
        [Description("apps - (View)")] Apps,
        /// <summary>
        /// A member with no entry in the index yields null path data rather than an error.
        /// </summary>
        [Description("view-grid-outline - (View)")] ViewGridOutline,

        [Description("folder-multiple-outline (folders-outline) - (Files / Folders)")] FolderMultipleOutline,
        [Description("store-search-outline (store-find-outline, shop-search-outline) - (Places, Shopping)")] StoreSearchOutline,

        [Description("controller (gamepad) - (Gaming / RPG)")] Controller,

        [Description("cube-outline (sugar, sugar-cube) - (Shape, Food / Drink)")] CubeOutline,
        [Description("cube-send")] CubeSend,

        // D
        [Description("delete-empty (trash-empty, bin-empty, rubbish-empty, rubbish-bin-empty, trash-can-empty, garbage-empty, garbage-can-empty)")] DeleteEmpty,
        [Description("delete-forever")] DeleteForever,
        [Description("dots-vertical (ellipsis-vertical, more-vert, menu)")] DotsVertical,

        [Description("export (output)")] Export,

        [Description("file-settings-outline - (Settings, Files / Folders)")] FileSettingsOutline,

        [Description("import (input)")] Import,

        [Description("information-variant (info-variant, about-variant, information-serif-symbol, info-variant-symbol)")] InformationVariant,

        // M
        [Description("message-processing-outline")] MessageProcessingOutline,
        [Description("movie-open-edit-outline (slate-open-edit-outline, clapperboard-open-edit-outline, film-open-edit-outline) - (Video / Movie, Edit / Modify)")] MovieOpenEditOutline,

        // P
        [Description("pot-mix-outline - (Food / Drink, Holiday)")] PotMixOutline,

        // R
        [Description("reproduction - (Medical / Hospital)")] Reproduction,

        // S
        [Description("search-web (search-globe, global-search, internet-search)")] SearchWeb,
        [Description("security (shield, uac, user-access-control, administrator)")] Security,
        [Description("share-variant")] ShareVariant,
        [Description("speedometer - (Automotive)")] Speedometer,

        // T
        [Description("text-box-outline (file-document-box-outline) - (Files / Folders)")] TextBoxOutline,
        [Description("tools (wrench, screwdriver) - (Hardware / Tools)")] Tools,

        [Description("web (language, globe, internet, world-wide-web) - (Geographic Information System)")] Web,
        [Description("xml (code) - (Developer / Languages)")] Xml,

        /// <summary>
        /// From here on the Description holds a dotted two-part label rather than the hyphenated
        /// name-and-alias form used above.
        /// </summary>
        [Description("Modern.BrowserWire")] BrowserWire,
        [Description("Unicons.ClapperBoardLine")] ClapperBoardLine,
        [Description("Lucide.Drill")] Drill,
        [Description("FontAwesome.FileZipperRegular")] FileZipperRegular,
        [Description("MaterialDesign.InfoOutline")] InfoOutline,
        [Description("Modern.HardwareCpu")] HardwareCpu,
        [Description("Modern.NotificationAbove")] NotificationAbove,
        [Description("Octicons.PackageDependencies16")] PackageDependencies16,
        [Description("BoxIcons.RegularPaint")] RegularPaint,
        [Description("Modern.Settings")] Settings,
        [Description("Fontisto.Spinner")] Spinner,
        [Description("Modern.AxisZ")] AxisZ,

    }
}
