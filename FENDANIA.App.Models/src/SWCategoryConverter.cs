using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

/// <summary>
/// Converter from <see cref="SWCategory"/> to <see cref="SWCategoryModel"/>.
/// </summary>
public static class SWCategoryConverter
{
    /// <summary>
    /// Returns an instance of <see cref="SWCategoryModel"/>.
    /// </summary>
    public static SWCategoryModel ToSWCategory(this SWCategory category)
    {
        // Copies only id, parent id and name; nothing else on the source category is carried over.
        return new SWCategoryModel
        {
            SoftwareCategoryId = category.SoftwareCategoryId,
            ParentCategoryId = category.ParentCategoryId,
            CategoryName = category.CategoryName
        };
    }

    /// <summary>
    /// Returns a generic list of <see cref="SWCategoryModel"/>.
    /// </summary>
    public static List<SWCategoryModel> ToSWCategoryList(this IList<SWCategory> categoryList)
    {
        // Pre-sized to the source count, and source order is kept.
        var list = new List<SWCategoryModel>(categoryList.Count);

        foreach (var category in categoryList)
        {
            list.Add(category.ToSWCategory());
        }

        return list;
    }
}
