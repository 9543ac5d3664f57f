/*
 * Holds a per-app ignore rule: a version and how it is ignored.
 */
using System;

namespace FENDANIA.App.Models;

public class IgnoreUpdate
{
    public Version VersionToIgnore { get; set; }
    public IgnoreVersionType IgnoreType { get; set; }
    public override string ToString() => $"{IgnoreType} {VersionToIgnore}";
}
