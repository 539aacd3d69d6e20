/*
 * Provides small WPF helpers and data types for the item window. A photo preview fills an Image
 * and a credit line, a check requires positive numbers, and plant sources and catalog entries are
 * shaped for display and selection.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace Valbeno.OfficeTools {
 internal static class OfficeMaterialPhotos {
  internal static void ShowPreview(Image image, TextBlock credit, OfficePlantPhoto photo) {
   // Cleared first, so a missing or unreadable photo never leaves the previous image on screen.
   image.Source = null;
   credit.Text = photo == null ? "لا توجد صورة مرتبطة بهذا البند."
    : (photo.IsReference ? "عينة مرجعية للون والملمس.\n" : "") + photo.Credit;
   if (photo == null) return;
   try { image.Source = OfficePlantPhotos.Preview(photo.Path, 640); }
   catch (Exception ex) when (ex is IOException || ex is System.NotSupportedException || ex is System.FormatException) {
    credit.Text = "تعذر قراءة الصورة.";
   }
  }
 }
 /// <summary>
 /// Rejects NaN, infinity, zero and negatives, putting the caller's label in front of the message.
 /// </summary>
 internal static class OfficeNumbers { internal static void Positive(double n, string label){if(double.IsNaN(n)||double.IsInfinity(n)||n<=0)throw new ArgumentException(label+": أدخل رقمًا موجبًا.");} }
 internal sealed class OfficePlantSource { public string Name{get;set;} public string Scope{get;set;} public string Url{get;set;}
  /// <summary>
  /// A null or unknown Scope falls through to the supplier-catalog label.
  /// </summary>
  public string Label => Scope=="egypt" ? "مصر" : Scope=="gulf" ? "الخليج" : Scope=="legend" ? "Legend" : "كتالوج مورد";
  public override string ToString() => Name + " — " + Label + (string.IsNullOrEmpty(Url) ? "" : "\n" + Url);
 }
 internal sealed class OfficePlantCatalogEntry {
  public string Id { get; set; } public string Category { get; set; } public string Code { get; set; }
  public string Botanical { get; set; } public string Common { get; set; } public string Symbol { get; set; }
  public string Aliases { get; set; } public OfficePlantSource[] Sources { get; set; }
  public string CategoryName => OfficeDesignView.CategoryLabel(Category);
  public string SymbolStatus => string.IsNullOrEmpty(Symbol) ? "بدون بلوك مطابق" : "بلوك من Legend";
  /// <summary>
  /// Repeated labels are shown once. Sources must be set before this is read.
  /// </summary>
  public string SourceSummary => string.Join("، ", Sources.Select(s => s.Label).Distinct());
  public bool Selected {get;set;}
 }
}
