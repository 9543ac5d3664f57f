using CommunityToolkit.Mvvm.ComponentModel;

namespace FENDANIA.App.Models;

/// <summary>A catalog category in the browse filter; IsChecked selects it.</summary>
public class SWCategoryModel : ObservableObject
{
    private bool _isChecked;

    public int SoftwareCategoryId { get; set; }
    public int ParentCategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
