/*
 * Holds the settings for printed sheets and the per-layer visibility rows chosen for them.
 */
/*
 * Runs MOTOFFICESHEET on the request the panel parked in Pending, taking it only when it belongs
 * to the active document. It handles one of five jobs: layer choices for a sheet, saving
 * presentation photos and QR links, tagging a selection with a layer, saving a presentation
 * review, or prompting for Model areas and creating or updating sheets. The Model layout is made
 * current for picking. The layout that was current before is restored afterwards unless a step
 * that changes sheets or layer states has completed. Failures are echoed to the command line, the
 * panel status and a warning box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Valbeno.OfficeTools {
	/// <summary>
	/// Paper defaults to A3, revision to 00 and units per meter to 1; the nullable windows mark
	/// optional areas.
	/// </summary>
	sealed class OfficeSheetOptions {
		public string Paper = "A3";
		public string TemplatePath;
		public double Denominator;
		public string Project = "", ProjectNumber = "";
		public string Revision = "00";
		public double NorthDegrees;
		public double LegendTextHeight;
		public double UnitsPerMeter = 1;
		public bool ResetTitle;
		public bool IncludeLegendQr;
		public List<string> MissingPlantPhotos = new List<string>();
		public Dictionary<string, string> PresentationLinks;
		public Dictionary<string, OfficePlantPhoto> PhotoOverrides;
		public PlantPresentationMode PlantMode;
		public Extents2d ModelWindow;
		public Extents2d? DetailsWindow;
		public Extents2d? WorkingWindow;
	}
	sealed class OfficeSheetLayer {
		public string Key { get; set; }
		public string Name { get; set; }
		public string DrawingState { get; set; }
		public string DefaultState { get; set; }
		public int Choice { get; set; }
		internal static readonly string[] Options = { "افتراضي", "إظهار", "إخفاء" };
		/// <summary>
		/// Choice indexes the three labels; setting an unknown label leaves Choice unchanged.
		/// </summary>
		public string DisplayChoice { get { return Options[Choice]; } set { int i = Array.IndexOf(Options, value); if (i >= 0) Choice = i; } }
	}
sealed class OfficeSheetRequest{public Autodesk.AutoCAD.ApplicationServices.Document Document;public string Layer;public bool ReviewPresentation;public bool ManagePresentation;public System.Collections.Generic.List<OfficeSheetKind> Kinds;public OfficeSheetOptions Options;public OfficeSheetKind? LayerSheet;public System.Collections.Generic.List<OfficeSheetLayer> LayerChoices;public System.Action<string> Completed;}
/// <summary>
/// Pending is cleared before any check, so a request runs at most once even when it is rejected.
/// ReadWindow normalises two picked corners, for example (10,20) and (5,30) become (5,20)–(10,30).
/// It returns null on cancel, and the caller then abandons the whole run.
/// </summary>
public sealed partial class OfficeSheetCommands{internal static OfficeSheetRequest Pending;[Autodesk.AutoCAD.Runtime.CommandMethod("MOTOFFICESHEET")]public void Run(){var request=Pending;Pending=null;var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(request==null||doc!=request.Document||!AcademyAccess.CommandAllowed())return;var db=doc.Database;var ed=doc.Editor;System.Nullable<Autodesk.AutoCAD.DatabaseServices.Extents2d> ReadWindow(string target){var first=ed.GetPoint("\nحدد أول ركن لنطاق "+target+" في Model: ");if(first.Status!=Autodesk.AutoCAD.EditorInput.PromptStatus.OK)return null;var second=ed.GetCorner("\nحدد الركن المقابل لنطاق "+target+": ",first.Value);if(second.Status!=Autodesk.AutoCAD.EditorInput.PromptStatus.OK)return null;return new Autodesk.AutoCAD.DatabaseServices.Extents2d(System.Math.Min(first.Value.X,second.Value.X),System.Math.Min(first.Value.Y,second.Value.Y),System.Math.Max(first.Value.X,second.Value.X),System.Math.Max(first.Value.Y,second.Value.Y));}
 // keepState stays false unless a branch finishes changing sheets or layers. The finally block
 // uses it to decide whether to switch back to the original layout.
 var manager=Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;var originalLayout=manager.CurrentLayout;bool keepState=false;try{OfficeDesignCommands.RequireUndo(db);
  // Handled before Model is made current, so this branch needs no picking.
  if(request.LayerSheet!=null){OfficeSheetCad.ApplyLayerChoices(db,request.LayerSheet.Value,request.LayerChoices);keepState=true;request.Completed?.Invoke("تم تحديث لايرات "+OfficeSheetCad.Name(request.LayerSheet.Value)+".");return;}
  // A null review means the user closed it, and nothing is saved.
  if(request.ManagePresentation){var manageReview=OfficePresentationReview.Open(db,request.Kinds,request.Options,true);if(manageReview==null)return;manageReview.Save(db);request.Completed?.Invoke("تم حفظ صور العناصر وروابط QR.");keepState=true;return;}
  // Picked points come back in the current UCS, so a non-World UCS would shift the windows. The
  // run is refused instead.
  manager.CurrentLayout="Model";if(!ed.CurrentUserCoordinateSystem.IsEqualTo(Autodesk.AutoCAD.Geometry.Matrix3d.Identity))throw new System.ArgumentException("استخدم UCS World لتحديد البلان.");
  // Tagging leaves keepState false, so the original layout is restored after the selection is
  // classified.
  if(request.Layer!=null){var setSelection=ed.GetSelection(new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions{MessageForAdding="\nحدد عناصر Model المطلوب تصنيفها للوحة: "});if(setSelection.Status!=Autodesk.AutoCAD.EditorInput.PromptStatus.OK)return;OfficeSheetCad.Assign(db,setSelection.Value.GetObjectIds(),request.Layer);request.Completed?.Invoke("تم تصنيف الاختيار على "+request.Layer+".");return;}
  // The plan window is asked for only when some chosen kind other than Details does not use a
  // sketch window. Details and Working each get their own window. Cancelling any prompt ends the
  // run before anything is created.
  if(request.Kinds.Any(k=>k!=OfficeSheetKind.Details && !OfficeSheetCad.UsesSketchWindow(k))){var modelWindow=ReadWindow("البلان");if(modelWindow==null)return;request.Options.ModelWindow=modelWindow.Value;}if(request.Kinds.Contains(OfficeSheetKind.Details)){var detailsWindow=ReadWindow("التفاصيل التنفيذية");if(detailsWindow==null)return;request.Options.DetailsWindow=detailsWindow;}if(request.Kinds.Contains(OfficeSheetKind.Working)){var workingWindow=ReadWindow("لوحة WORKING");if(workingWindow==null)return;request.Options.WorkingWindow=workingWindow;}
  // The review opens before any sheet is built. If it only saves, it saves and returns with
  // keepState false, so the layout is restored.
  OfficePresentationReview presentationReview=null;if(request.ReviewPresentation){presentationReview=OfficePresentationReview.Open(db,request.Kinds,request.Options,false);if(presentationReview==null)return;if(presentationReview.SaveOnly){presentationReview.Save(db);request.Completed?.Invoke("تم حفظ صور العناصر وروابط QR.");return;}
 }
  // Sheets are created first and the review is saved after them. Missing plant photos produce a
  // warning but do not undo the created sheets.
  var created=OfficeSheetCad.Create(db,request.Kinds,request.Options);keepState=true;presentationReview?.Save(db);var text="تم إنشاء أو تحديث "+created.Count+" لوحات: "+string.Join(", ",created);ed.WriteMessage("\n"+text);request.Completed?.Invoke(text);if(request.Options.MissingPlantPhotos.Count>0)OfficeProjectLogo.Warn("صور ناقصة في لوحة إظهار نباتات","اتعملت اللوحة وعليها بطاقات الأسماء. أضف الصور التالية من شاشة إظهار اللوحات وحدّث اللوحة.\n\n"+string.Join("\n",request.Options.MissingPlantPhotos));
 }catch(Exception ex){ed.WriteMessage("\nتعذر إعداد اللوحات: "+ex.Message);request.Completed?.Invoke("تعذر إعداد اللوحات: "+ex.Message);OfficeProjectLogo.Warn("تعذر إعداد اللوحات",ex.Message);}finally{if(!keepState&&!string.Equals(manager.CurrentLayout,originalLayout,StringComparison.OrdinalIgnoreCase))manager.CurrentLayout=originalLayout;}}}
}
