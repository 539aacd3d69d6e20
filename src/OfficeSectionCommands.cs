/*
 * Turns a picked library item or a saved section block into section-detail settings, and inserts
 * drawn details as blocks. The commands receive their work through the static Pending and
 * PickRequest fields. Each field is read once, cleared, and acted on only in the document that set
 * it. MOTSECTIONPICK either reads settings stored on a block or builds them with FromItem, then
 * opens the editor window. MOTSECTION places one detail through Draw or a batch through
 * OfficeSectionBatch. Draw builds a fresh block definition on each call, and StoreSettings keeps
 * the options in the reference's extension dictionary, where ReadSettings finds them for later
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Valbeno.OfficeTools {
	/// <summary>
	/// Work handed to MOTSECTION: one drawing or a batch, the unit setting used for scaling, and
	/// the block reference being edited, which stays Null for a new insertion.
	/// </summary>
	sealed class SectionRequest {
		internal Autodesk.AutoCAD.ApplicationServices.Document Document;
		internal SectionDrawing Drawing;
		internal List<SectionDrawing> Batch;
		internal double Units;
		internal ObjectId Editing = ObjectId.Null;
	}
	public sealed class OfficeSectionCommands {
		internal const string DetailLayer = "L-ANNO-DETL";
		/// <summary>
		/// Read and cleared by Place, so each queued request runs at most once.
		/// </summary>
		internal static SectionRequest Pending;
		/// <summary>
		/// Read and cleared by Pick in the same way.
		/// </summary>
		internal static SectionRequest PickRequest;
		/// <summary>
		/// Built on first use; maps site-catalog ids of lighting entries to their glyph, keeping
		/// the first glyph when an id appears more than once.
		/// </summary>
		static readonly Lazy<Dictionary<string, string>> LightingGlyphs = new Lazy<Dictionary<string, string>>(() =>
			OfficeSiteCatalog.Load("Lighting").GroupBy(entry => entry.Id).ToDictionary(group => group.Key, group => group.First().Glyph));

		[CommandMethod("MOTSECTIONPICK")]
		public void Pick() {
			// Cleared before any check, so a request that fails the checks is not reused on a
			// later run.
			var request = PickRequest; PickRequest = null;
			var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			// Stops silently when the active document is not the one that queued the request.
			if (request == null || doc != request.Document || !AcademyAccess.CommandAllowed()) return;
			try {
				var prompt = doc.Editor.GetEntity("\nاختر نباتًا أو برجولة من الأداة، أو سكشن محفوظ لتعديله: ");
				if (prompt.Status != PromptStatus.OK) return;
				var entity = prompt.ObjectId; SectionOptions options;
				// A block that already carries stored settings is reopened for editing instead of
				// being mapped from the library.
				using (var tr = doc.Database.TransactionManager.StartTransaction()) options = ReadSettings(tr, entity);
				var recovered = options != null;
				if (!recovered) {
					var item = OfficeCad.PickItem(doc.Database, entity, prompt.PickedPoint);
					if (item == null) throw new ArgumentException("اختر عنصرًا مرتبطًا ببند في مكتبة أدوات المكتب الفني.");
					options = FromItem(item);
					if (item.IsPergola) using (var tr = doc.Database.TransactionManager.StartTransaction()) {
						// Table derives from BlockReference, so it is excluded; the pergola's plan
						// size comes from the block scale, e.g. an X scale of 4000 at 1000 units
						// per meter gives a 4 m width.
						if (tr.GetObject(entity, OpenMode.ForRead) is BlockReference reference && !(reference is Table)) {
							options.Width = Math.Abs(reference.ScaleFactors.X) / item.DrawingUnitsPerMeter;
							options.Depth = Math.Abs(reference.ScaleFactors.Y) / item.DrawingUnitsPerMeter;
						}
					}
				}
				// The picked entity is passed only when settings were recovered, so the editor
				// replaces that section rather than inserting a new one.
				Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new OfficeSectionView(doc, request.Units, options, recovered ? entity : ObjectId.Null));
			} catch (System.Exception ex) { OfficeProjectLogo.Warn("تعذّر قراءة العنصر", ex.Message); }
		}
		/// <summary>
		/// Maps a library item to default section options: lighting by keyword or catalog glyph,
		/// everything else by category index into kinds 0 to 7, with a plant profile able to
		/// override the kind. Throws ArgumentException for items it cannot map.
		/// </summary>
		internal static SectionOptions FromItem(OfficeItem item) {
			if (item.Category == "Lighting") {
				var text = item.Description + " " + item.SheetName; string glyph = null;
				if (!string.IsNullOrWhiteSpace(item.SiteCatalogId)) LightingGlyphs.Value.TryGetValue(item.SiteCatalogId, out glyph);
				// Linear wins over spike and spike over spot; a glyph of up blocks the spot match,
				// so an accent light with glyph up and no other keyword throws.
				bool linear = glyph == "linear" || Regex.IsMatch(text, "strip|linear|ستريب|شريط|خطية", RegexOptions.IgnoreCase);
				bool spike = glyph == "spike" || Regex.IsMatch(text, "spike|سبايك|وتدي", RegexOptions.IgnoreCase);
				bool spot = Regex.IsMatch(text, "spot|accent|سبوت|إضاءة موجهة", RegexOptions.IgnoreCase) && glyph != "up";
				if (!linear && !spike && !spot) throw new ArgumentException("اختر نوع تفصيلة الإضاءة يدويًا من محرّر التفاصيل.");
				// Kind 13 is linear, 11 is spike and 12 is spot.
				var lighting = DefaultLighting(linear ? 13 : spike ? 11 : 12);
				lighting.ItemCode = item.Code;
				return lighting;
			}
			var plant = item.IsPlant ? SectionPlantProfile.Resolve(item.Common) : null;
			// A variant profile found by common name wins; otherwise the botanical name is tried
			// first, falling back to the common-name profile.
			var profile = item.IsPlant ? plant != null && plant.Variant ? plant : (SectionPlantProfile.Resolve(item.Botanical) ?? plant) : null;
			string[] expected = { "Palm", "Tree", "Shrub", "Ground cover", "Turf", "Hardscape", "Basalt", "Furniture" };
			int kind = Array.IndexOf(expected, item.Category);
			// The profile's kind replaces the category index when the category is unknown or the
			// profile names its own detail category.
			if (profile != null && (kind < 0 || profile.DetailCategory != null)) kind = profile.Kind;
			// Hardscape (5) and Basalt (6) are always refused; Furniture (7) passes only as a
			// pergola, either by flag or by the word pergola in the description.
			if (kind < 0 || kind == 5 || kind == 6 || (kind == 7 && !item.IsPergola && (item.Description ?? "").IndexOf("برجولة", StringComparison.Ordinal) < 0 && (item.Description ?? "").IndexOf("pergola", StringComparison.OrdinalIgnoreCase) < 0))
				throw new ArgumentException("الربط التلقائي متاح للنخيل والأشجار والشجيرات والغطاء الأرضي والنجيل والبرجولات.");
			// The shown name is the first non-blank botanical or common name without Arabic
			// letters, else the profile's scientific name.
			string name = item.IsPlant ? new[] { item.Botanical, item.Common }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s) && !SectionLibrary.HasArabic(s)) : null;
			// PlantIdentity holds the name that resolved the profile: the common name for a
			// variant, else the botanical name if it resolves, else the common name. The width
			// array is indexed by kind.
			var options = new SectionOptions { Kind = kind, ItemCode = item.Code, ItemName = name ?? profile?.Scientific, PlantIdentity = profile == null ? null : plant != null && plant.Variant ? item.Common : SectionPlantProfile.Resolve(item.Botanical) != null ? item.Botanical : item.Common,
				Width = new[] { 1.8, 1.6, .75, 1.5, 1.5, 0, 0, 4 }[kind], LeftWidth = 1.2, RightWidth = 1.2, Left = SectionLibrary.Surface(kind == 4 ? 4 : 1), Right = SectionLibrary.Surface(4),
				Height = Measurement(item.Height), Spread = Measurement(item.Spread), RootWidth = kind == 1 ? .72 : kind == 0 ? .85 : .32, RootDepth = kind == 1 ? .5 : kind == 0 ? .65 : .33,
				SoilCm = kind == 4 ? 25 : kind == 3 ? 30 : 0, StemDiameter = kind <= 1 ? !string.IsNullOrWhiteSpace(item.StemThickness) ? Measurement(item.StemThickness) : Measurement(item.Trunk) : 0 };
			// Kinds 0 to 2 take root depth as depth; a stem wider than 60% of the spread is
			// dropped, e.g. a 1.0 stem with a 1.5 spread exceeds 0.9 and becomes 0.
			if (kind <= 2) options.Depth = options.RootDepth; if (options.StemDiameter > 0 && options.Spread > 0 && options.StemDiameter > options.Spread * .6) options.StemDiameter = 0;
			// Turf gets a fixed 3 cm height regardless of the item.
			if (kind == 4) options.Height = .03;
			// Pergolas default to 2.7 m high; plan size comes from the pergola fields, or from a
			// size such as 3x4 split into width 3 and depth 4. Pick later overrides both from the
			// block scale.
			if (kind == 7) { options.Height = Measurement(item.Height); if (options.Height <= 0) options.Height = 2.7; var parts = (item.Size ?? "").Split(new[] { '×', 'x', 'X' }, StringSplitOptions.RemoveEmptyEntries); options.Width = item.IsPergola ? item.PergolaLengthMeters : parts.Length >= 2 ? Measurement(parts[0]) : 0; options.Depth = item.IsPergola ? item.PergolaWidthMeters : parts.Length >= 2 ? Measurement(parts[1]) : 0; options.PostCm = 25.4; options.FootWidthCm = 65; options.FootDepthCm = 55; }
			return options;
		}
		/// <summary>
		/// Sizes in meters: linear 25×95×21 mm, spike 105×270×100 mm, any other kind 105×190×115
		/// mm, with no surface layers on either side.
		/// </summary>
		internal static SectionOptions DefaultLighting(int kind) { return new SectionOptions { Kind = kind, Width = kind == 13 ? .025 : .105, Depth = kind == 13 ? .095 : kind == 11 ? .27 : .19, Height = kind == 13 ? .021 : kind == 11 ? .1 : .115, Left = new List<SectionMaterial>(), Right = new List<SectionMaterial>() }; }
		/// <summary>
		/// Parses a single length into meters; blank input, ranges or unknown units give 0, and a
		/// bare number is taken as meters.
		/// </summary>
		internal static double Measurement(string input) {
			if (string.IsNullOrWhiteSpace(input)) return 0;
			// Arabic-Indic and extended Arabic-Indic digits become ASCII, and the Arabic decimal
			// separator or a comma becomes a point, e.g. 1,5 m is read as 1.5 m.
			var normalized = new string(input.Trim().Select(c => c >= '\u0660' && c <= '\u0669' ? (char)('0' + c - 0x660) : c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + c - 0x6F0) : c == '\u066B' || c == ',' ? '.' : c).ToArray());
			var match = Regex.Match(normalized, @"^([0-9]*\.?[0-9]+)\s*(mm|cm|m|مم|سم|متر|م)?$", RegexOptions.IgnoreCase);
			if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return 0;
			string unit = match.Groups[2].Value.ToLowerInvariant();
			// E.g. 250 mm gives 0.25 and 30 cm gives 0.3.
			return unit == "mm" || unit == "مم" ? value / 1000 : unit == "cm" || unit == "سم" ? value / 100 : value;
		}
		[CommandMethod("MOTSECTION")]
		public void Place() {
			var request = Pending; Pending = null;
			var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (request == null || doc != request.Document || !AcademyAccess.CommandAllowed()) return;
			try {
				OfficeDesignCommands.RequireUndo(doc.Database);
				// Model space under the world UCS is required, since Draw places geometry directly
				// in world coordinates.
				if (!doc.Database.TileMode || !doc.Editor.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity))
					throw new ArgumentException("استخدم Model وUCS World قبل إدراج القطاع.");
				// Factor converting meters to drawing units, taken from INSUNITS and the request's
				// unit setting.
				double factor = OfficeFurniturePlan.UnitsPerMeter(doc.Database.Insunits, request.Units);
				var point = Point3d.Origin;
				// An edit reuses the existing reference, so no point is asked for, and the origin
				// passed on is not used by Draw.
				if (request.Editing.IsNull) { var picked = doc.Editor.GetPoint("\nحدد نقطة إدراج القطاع: "); if (picked.Status != PromptStatus.OK) return; point = picked.Value; }
				if (request.Batch != null) {
					var created = OfficeSectionBatch.Draw(doc.Database, request.Batch, point, factor);
					doc.Editor.Regen(); doc.Editor.WriteMessage("\nتم إنشاء " + created.Count + " تفاصيل."); return;
				}
				Draw(doc.Database, request.Drawing, point, factor, request.Editing);
				doc.Editor.Regen();
				doc.Editor.WriteMessage("\nتم إدراج " + request.Drawing.Title + " على " + DetailLayer + ".");
			} catch (System.Exception ex) { OfficeProjectLogo.Warn("تعذّر إدراج القطاع", ex.Message); }
		}
		static DataContractSerializer Serializer() { return new DataContractSerializer(typeof(SectionOptions)); }
		/// <summary>
		/// Returns null when the id is not a block reference or carries no settings record;
		/// otherwise the 310 binary chunks are joined in order and deserialized.
		/// </summary>
		internal static SectionOptions ReadSettings(Transaction tr, ObjectId id) {
			var block = tr.GetObject(id, OpenMode.ForRead) as BlockReference; if (block == null || block.ExtensionDictionary.IsNull) return null;
			var dictionary = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
			const string key = "MOT_SECTION_SETTINGS_V1"; if (!dictionary.Contains(key)) return null;
			using (var data = ((Xrecord)tr.GetObject(dictionary.GetAt(key), OpenMode.ForRead)).Data)
			using (var memory = new MemoryStream(data.AsArray().SelectMany(v => (byte[])v.Value).ToArray())) return (SectionOptions)Serializer().ReadObject(memory);
		}
		/// <summary>
		/// Writes the options as DataContract XML into an Xrecord under the reference's extension
		/// dictionary, reusing the record if one is present.
		/// </summary>
		static void StoreSettings(BlockReference block, Transaction tr, SectionOptions options) {
			if (block.ExtensionDictionary.IsNull) block.CreateExtensionDictionary();
			var dictionary = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
			const string key = "MOT_SECTION_SETTINGS_V1";
			var xrecord = dictionary.Contains(key) ? (Xrecord)tr.GetObject(dictionary.GetAt(key), OpenMode.ForWrite) : new Xrecord();
			if (!dictionary.Contains(key)) { dictionary.SetAt(key, xrecord); tr.AddNewlyCreatedDBObject(xrecord, true); }
			using (var memory = new MemoryStream()) {
				Serializer().WriteObject(memory, options); byte[] bytes = memory.ToArray(); var values = new List<TypedValue>();
				// Binary groups hold at most 127 bytes each, so the data is cut into chunks, e.g.
				// 300 bytes become 127, 127 and 46.
				for (int i = 0; i < bytes.Length; i += 127) { var part = new byte[Math.Min(127, bytes.Length - i)]; Array.Copy(bytes, i, part, 0, part.Length); values.Add(new TypedValue((int)DxfCode.BinaryChunk, part)); }
				using (var data = new ResultBuffer(values.ToArray())) xrecord.Data = data;
			}
		}
		/// <summary>
		/// Builds a new block definition from the drawing's strokes and labels scaled by units. It
		/// then inserts a reference at point, or points the edited reference at the new definition,
		/// all in one transaction, and returns the reference id.
		/// </summary>
		internal static ObjectId Draw(Database db, SectionDrawing drawing, Point3d point, double units, ObjectId editing = default(ObjectId)) {
			using (var tr = db.TransactionManager.StartTransaction()) {
				// The detail layer is created on first use; only the reference goes on it, while
				// the contents stay on layer 0.
				var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead); if (!layers.Has(DetailLayer)) { layers.UpgradeOpen(); var r = new LayerTableRecord { Name = DetailLayer }; layers.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
				// A GUID name gives every call its own definition, so redrawing one section does
				// not change other references.
				var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead); blocks.UpgradeOpen(); var def = new BlockTableRecord { Name = "MOT_SECTION_" + Guid.NewGuid().ToString("N") }; blocks.Add(def); tr.AddNewlyCreatedDBObject(def, true);
				foreach (var stroke in drawing.Strokes) {
					// Color 7 becomes ByBlock so default-colored strokes follow the reference;
					// botanical lines are drawn thinner.
					var line = new Polyline(stroke.Points.Length); line.SetDatabaseDefaults(db); line.Layer = "0"; line.ColorIndex = stroke.Color == 7 ? 0 : stroke.Color; if (stroke.BotanicalLine) line.LineWeight = stroke.Color == 7 ? LineWeight.LineWeight013 : LineWeight.LineWeight009;
					// Coordinates are in meters and multiplied by units; bulge and widths are 0,
					// giving straight segments.
					for (int i = 0; i < stroke.Points.Length; i++) line.AddVertexAt(i, new Point2d(stroke.Points[i].X * units, stroke.Points[i].Y * units), 0, 0, 0);
					Add(line); }
				foreach (var label in drawing.Labels) {
					var text = new MText(); text.SetDatabaseDefaults(db);
					text.Layer = "0"; text.ColorIndex = 0; text.TextHeight = label.Height * units; text.Attachment = AttachmentPoint.TopLeft; text.Location = new Point3d(label.Position.X * units, label.Position.Y * units, 0); text.Rotation = label.Rotation;
					// Backslashes and braces are escaped so label text is not read as MText format
					// codes; the wrapper sets Arial, neither bold nor italic.
					text.Contents = "{\\fArial|b0|i0;" + label.Text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}") + "}";
					Add(text);
				}
				BlockReference reference;
				if (editing.IsNull) {
					var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
					// ColorIndex 256 is ByLayer, so ByBlock contents take the detail layer's
					// color.
					reference = new BlockReference(point, def.ObjectId); reference.SetDatabaseDefaults(db); reference.LayerId = layers[DetailLayer]; reference.ColorIndex = 256; space.AppendEntity(reference); tr.AddNewlyCreatedDBObject(reference, true);
				} else {
					// An edited reference must still carry settings; otherwise the edit is
					// refused.
					if (ReadSettings(tr, editing) == null) throw new ArgumentException("السكشن المحدد لم يعد متاحًا للتعديل.");
					reference = (BlockReference)tr.GetObject(editing, OpenMode.ForWrite);
					// Pointing the reference at the new definition keeps its position, scale and
					// layer.
					reference.BlockTableRecord = def.ObjectId;
				}
				// Options are saved on the new or edited reference, so a later pick can reopen it.
				if (drawing.Options != null) StoreSettings(reference, tr, drawing.Options);
				tr.Commit(); return reference.ObjectId;
				// Adds each entity to the definition and registers it with the transaction.
				void Add(Entity entity) { def.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true); }
			}
		}
	}
}
