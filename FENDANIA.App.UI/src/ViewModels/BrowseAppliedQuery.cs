/*
 * Holds the applied browse search settings as an immutable value whose equality compares every
 * setting, including the category ids by content.
 */
using System.Runtime.ExceptionServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.App.Models;
using System.Collections.Immutable;
using FENDANIA.App.UI.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.App.UI.ViewModels;

public sealed record BrowseAppliedQuery(string SearchText,IReadOnlyList<int> CategoryIds,
 bool SearchAllCategories,FENDANIA.Models.Shared.LicenseTypeEnum LicenseType,int InstallType,bool SearchDescriptions)
{
 /// <summary>
 /// CategoryIds are compared element by element and in order, so two queries built from separate
 /// lists holding the same ids in the same order are equal.
 /// </summary>
 public bool Equals(BrowseAppliedQuery? other) =>
  other is not null
  && SearchText == other.SearchText
  && CategoryIds.SequenceEqual(other.CategoryIds)
  && SearchAllCategories == other.SearchAllCategories
  && LicenseType == other.LicenseType
  && InstallType == other.InstallType
  && SearchDescriptions == other.SearchDescriptions;

 /// <summary>
 /// Only the category count enters the hash, which stays consistent with Equals because equal
 /// sequences always have equal counts.
 /// </summary>
 public override int GetHashCode() =>
  HashCode.Combine(SearchText,CategoryIds.Count,SearchAllCategories,LicenseType,InstallType,SearchDescriptions);
}
