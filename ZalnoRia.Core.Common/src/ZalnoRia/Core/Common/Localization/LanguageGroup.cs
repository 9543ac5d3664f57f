namespace ZalnoRia.Core.Common.Localization;

/// <summary>Whether a ranked language was promoted by a preferred tag or sorted into the rest.</summary>
public enum LanguageGroup
{
    Promoted,
    Rest,
}
