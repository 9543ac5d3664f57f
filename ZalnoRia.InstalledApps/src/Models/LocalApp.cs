/*
 * Rebuilds a locally recorded app from one CSV line. Columns are read in a fixed order: name,
 * version, publisher, language, platform, then the MSI, current-user and portable flags. Two
 * optional columns follow: the MSIX flag and the package family name. Every other property keeps
 * its default, since the line does not carry it.
 */
using System.Diagnostics;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using Microsoft.Extensions.Logging;

namespace ZalnoRia.InstalledApps.Models
{
    public class LocalApp : ILocalApp
    {
        public LocalApp(string line)
        {
            // Fewer than eight columns throws; extra columns beyond the first ten are ignored.
            // The namespace's SplitCSV, which trims the quotes the export writes around text.
            if (ZalnoRia.Core.StringExtensions.SplitCSV(line) is var lineColumns && lineColumns.Count < 8)
                throw new ArgumentOutOfRangeException(nameof(line), line, "Invalid CSV line.");
            // ndx advances after each read, so a column's position alone decides which property it
            // fills.
            var ndx = 0;
            AppName = lineColumns[ndx++];
            DisplayVersion = lineColumns[ndx++];
            Publisher = lineColumns[ndx++];
            Language = lineColumns[ndx++].ToInt();
            var platformString = lineColumns[ndx++];
            // The platform column must match an enum name exactly, including case.
            var eq = System.Enum.GetValues<PlatformType>().Where(e => e.ToString().Equals(platformString))
            .ToList();
            // An unknown platform name falls back to the enum's zero value instead of throwing.
            Platform = eq.Count > 0 ? eq.First() : 0;
            IsMsi = lineColumns[ndx++].ToBool();
            IsCurrentUser = lineColumns[ndx++].ToBool();
            IsPortable = lineColumns[ndx++].ToBool();
            // An eight-column line still parses, leaving IsMsix false and PackageFamilyName null.
            if (lineColumns.Count > ndx) IsMsix = lineColumns[ndx++].ToBool();
            if (lineColumns.Count > ndx) PackageFamilyName = lineColumns[ndx++];
        }
        public string AppName { get; set; } = null!;
        public string? DisplayName { get; set; }
        public string? InstallLocation { get; set; }
        public string? InstallExecutable { get; set; }
        public FileVersionInfo? ExecutableVersionInfo { get; set; }
        public string? DisplayVersion { get; set; } = null!;
        public Version? DisplayVersionFull { get; set; } = null;
        public PlatformType Platform { get; set; } = PlatformType.Undefined;
        public string? Publisher { get; set; }
        public string? Comments { get; set; }
        public DateTime? InstallDateTime { get; set; }
        public long AppSize { get; set; }
        public int Language { get; set; }
        public bool IsCurrentUser { get; set; }
        public bool IsPortable { get; set; }
        public bool IsMsi { get; set; }
        public bool IsMsix { get; set; }
        public string? PackageFamilyName { get; set; }
    }
}
