/*
 * The Design page. This part holds the category names that the tables, the estimate, the item
 * window and the catalogues show: each key of OfficeStandard.Categories as "عربي — English".
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Valbeno.OfficeTools;
internal sealed partial class OfficeDesignView : System.Windows.Controls.UserControl
{
    static readonly Dictionary<string, string> Arabic = new(StringComparer.Ordinal)
    {
        ["Tree"] = "أشجار", ["Palm"] = "نخيل", ["Shrub"] = "شجيرات", ["Ground cover"] = "مغطيات تربة", ["Turf"] = "نجيل",
        ["Hedge"] = "أسيجة نباتية", ["Succulent"] = "عصاريات", ["Bonsai"] = "بونساي", ["Flower"] = "زهور", ["Ornamental grass"] = "حشائش زينة",
        ["Hardscape"] = "عناصر صلبة", ["Furniture"] = "فرش الموقع", ["Lighting"] = "إضاءة", ["Climber"] = "متسلقات", ["Aquatic"] = "نباتات مائية", ["Other plant"] = "نباتات أخرى",
    };
    /// <summary>
    /// "عربي — English" for a key of OfficeStandard.Categories; an unknown key comes back as given.
    /// </summary>
    internal static string CategoryLabel(string category) => category != null && Arabic.TryGetValue(category, out var label) ? label + " — " + category : category;
    /// <summary>
    /// The categories that OfficeItem.IsPlant accepts, in OfficeStandard order.
    /// </summary>
    internal static readonly IReadOnlyList<string> PlantCategories = OfficeStandard.Categories.Where(c => new OfficeItem { Category = c }.IsPlant).ToList();
}
