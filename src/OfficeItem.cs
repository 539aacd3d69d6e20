/*
 * Holds one landscape library item as public mutable fields. It works out whether the item is
 * taken by count, area or length from its category and the Measurement override. Validate checks
 * every field. Encode and Decode turn the item into flat XML and back by reflecting over all
 * public fields, so adding a field changes the format. Decode fills defaults for a fixed list of
 * optional elements, moves Shrub items from Length to Area, then validates. Encode validates
 * first, so only items that pass Validate are written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
namespace Valbeno.OfficeTools {
 internal sealed class OfficeItem {
  /// <summary>
  /// Must stay a 32-hex-digit "N" GUID that is not empty, or Validate fails; Decode overwrites this
  /// new value with the stored one.
  /// </summary>
  public string Id = Guid.NewGuid().ToString("N");
  public string Category = "Tree", Code = "", Botanical = "", Common = "", Height = "", Spread = "", Trunk = "", Description = "";
  public string Color = "", Size = "", Blooms = "", Water = "", Remarks = "";
  public string BlockName = "", Layer = "", HatchPattern = "ANSI31";
  public double HatchScale = 1, DrawingUnitsPerMeter = 1, LegendHatchScale = 1;
  public string StemThickness = "";
  public string Measurement = "Auto";
  public string PlantCatalogId = "";
  public string SiteCatalogId = "";
  public string SheetName = "";
  public double StripWidthMeters = 0;
  public double Density = 0;
  public double HatchAngleDegrees = 0;
  public double PergolaLengthMeters = 0;
  public double PergolaWidthMeters = 0;
  /// <summary>
  /// Validate limits Aci to 1–255 and Excluded to 0 or 1.
  /// </summary>
  public short Aci = 3, Excluded = 0;
  internal bool HasEstimateStem => Category is "Tree" or "Palm";
  /// <summary>
  /// One nonzero dimension is enough to make an item a pergola, after which Validate requires both
  /// dimensions to be positive.
  /// </summary>
  public bool IsPergola => Category == "Furniture" && (PergolaLengthMeters != 0 || PergolaWidthMeters != 0);
  /// <summary>
  /// A null SiteCatalogId counts as false. When true, Validate checks units with
  /// OfficeFurniturePlan.ValidUnits instead of the fixed 1 or 1000.
  /// </summary>
  public bool IsStudioFurniture => Category == "Furniture" && (SiteCatalogId?.StartsWith("FURN-1-", StringComparison.Ordinal) ?? false);
  public void SetPergolaDimensions(double length, double width) {
   // Both values are checked before anything is assigned, so a failure leaves the item unchanged.
   OfficeNumbers.Positive(length, "طول البرجولة بالمتر"); OfficeNumbers.Positive(width, "عرض البرجولة بالمتر");
   PergolaLengthMeters = length; PergolaWidthMeters = width;
   // Overwrites Size in invariant form: for example, 4 and 3.5 give "4 × 3.5 m".
   Size = length.ToString("G", CultureInfo.InvariantCulture) + " × " + width.ToString("G", CultureInfo.InvariantCulture) + " m";
  }
  /// <summary>
  /// An explicit Measurement always wins. Under Auto, Hedge gives Length, the DefaultArea
  /// categories give Area, and all others give Count: a Tree gives Count and a Shrub gives Area.
  /// </summary>
  public string MeasureMode => Measurement != "Auto" ? Measurement
   : Category == "Hedge" ? "Length" : DefaultArea ? "Area" : "Count";
  public bool IsLinear => MeasureMode == "Length";
  public bool IsMeasured => MeasureMode != "Count";
  public string MeasureUnit => IsArea ? "م²" : IsLinear ? "م" : "عدد";
  public string DensityUnit => IsArea ? "نبات/م²" : IsLinear ? "نبات/م" : "";
  public bool CanChooseMeasurement => IsPlant || Category == "Hardscape";
  public bool CanCountBlocks => Category is "Tree" or "Palm" or "Shrub" or "Succulent" or "Bonsai" or "Climber" or "Aquatic" or "Other plant";
  public bool CanMeasureLength => CanChooseMeasurement && Category != "Shrub";
  /// <summary>
  /// Only hardscape taken by length needs a material width; RequireMaterialWidth checks nothing for
  /// other items.
  /// </summary>
  public bool UsesHatchLength => Category == "Hardscape" && IsLinear;
  /// <summary>
  /// Set only by Decode when it moves a stored Shrub item from Length to Area.
  /// </summary>
  internal bool MigratedShrubLength { get; private set; }
  internal void RequireMaterialWidth() {
   if(UsesHatchLength && (StripWidthMeters <= 0 || double.IsNaN(StripWidthMeters) || double.IsInfinity(StripWidthMeters)))
    throw new ArgumentException("أدخل عرض الخامة الفعلي بالمتر للبند الطولي، مثل 0.15 للبلدورة بعرض 15 سم.");
  }
  private bool DefaultArea => Category is "Shrub" or "Ground cover" or "Turf" or "Hardscape" or "Ornamental grass" or "Flower";
  public bool IsArea => MeasureMode == "Area";
  /// <summary>
  /// Needs the category both to be outside the three non-plant groups and to be listed in
  /// OfficeStandard.Categories.
  /// </summary>
  public bool IsPlant => Category is not "Hardscape" and not "Furniture" and not "Lighting" && OfficeStandard.Categories.Contains(Category);
  public double SpreadMeters() {
   // Maps Arabic-Indic digits (U+0660–0669) and extended digits (U+06F0–06F9) to ASCII, and U+066B
   // to '.', so "٢٫٥" becomes "2.5".
   string normalized = new((Spread ?? "").Trim().Select(c => c >= '\u0660' && c <= '\u0669' ? (char)('0' + c - '\u0660') : c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + c - '\u06F0') : c == '\u066B' ? '.' : c).ToArray());
   // Tries the invariant culture first, then the current culture. Under a comma-decimal culture,
   // "2,5" fails the first parse and passes the second.
   if(!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && !double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out n))
    throw new ArgumentException("أدخل الانتشار Spread كرقم واحد بالمتر، مثل 3 أو 2.5.");
   if(double.IsNaN(n) || double.IsInfinity(n) || n <= 0) throw new ArgumentException("الانتشار Spread يجب أن يكون أكبر من صفر بالمتر.");
   return n;
  }
  /// <summary>
  /// A shallow clone is enough here: every field is a string or a value type, so setting fields on
  /// the copy leaves the original unchanged.
  /// </summary>
  public OfficeItem Copy() => (OfficeItem)MemberwiseClone();
  public void Validate(){
   if(!Guid.TryParseExact(Id,"N",out Guid id) || id==Guid.Empty) throw new ArgumentException("هوية عنصر المكتبة غير صالحة.");
   // The result is discarded; the call serves only as a check on Category.
   OfficeStandard.BaseLayer(Category);
   // Area is allowed for any category that can choose a measurement, Length only when
   // CanMeasureLength, and Count only when CanCountBlocks. Any other string fails, as does
   // Hardscape with Count.
   if(Measurement != "Auto"
    && (!CanChooseMeasurement || (Measurement != "Area" && (Measurement != "Length" || !CanMeasureLength) && (Measurement != "Count" || !CanCountBlocks))))
    throw new ArgumentException("طريقة الحصر غير صالحة لهذا التصنيف.");
   if(string.IsNullOrWhiteSpace(Code)||Code.Length>80||Code!=Code.Trim()) throw new ArgumentException("أدخل كود عنصر من 1 إلى 80 حرفًا بدون مسافات في بدايته أو نهايته.");
   // Public fields can be set to null from outside, so null is rejected here. Newline, carriage
   // return and tab are allowed for multi-line text.
   foreach (string s in new[]{Botanical,Common,Height,Spread,Trunk,StemThickness,Description,SheetName,Color,Size,Blooms,Water,Remarks,
    BlockName,Layer,HatchPattern})
    if(s==null || s.Length>4096 || s.Any(c=>char.IsControl(c)&&c!='\n'&&c!='\r'&&c!='\t'))
     throw new ArgumentException("أحد حقول العنصر فارغ تقنيًا أو يتجاوز 4096 حرفًا أو يحتوي أحرف تحكم.");
   if(Code.Any(char.IsControl)) throw new ArgumentException("كود العنصر يحتوي أحرف تحكم غير صالحة.");
   if(double.IsNaN(StripWidthMeters)||double.IsInfinity(StripWidthMeters)||StripWidthMeters<0)
    throw new ArgumentException("عرض الشريط بالمتر يجب أن يكون صفرًا أو رقمًا موجبًا محدودًا.");
   if(double.IsNaN(Density)||double.IsInfinity(Density)||Density<0)
    throw new ArgumentException("كثافة النبات يجب ألا تقل عن صفر وأن تكون محدودة.");
   if(double.IsNaN(LegendHatchScale)||double.IsInfinity(LegendHatchScale)||LegendHatchScale<=0)
    throw new ArgumentException("مقياس رمز الليجند موجب ومحدود.");
   if(double.IsNaN(HatchScale)||double.IsInfinity(HatchScale)||HatchScale<=0)
    throw new ArgumentException("مقياس التهشير يجب أن يكون موجبًا ومحدودًا.");
   if(double.IsNaN(HatchAngleDegrees)||double.IsInfinity(HatchAngleDegrees))
    throw new ArgumentException("زاوية التهشير بالدرجات يجب أن تكون محدودة.");
   // Items that are not studio furniture must be in meters (1) or millimeters (1000).
   if(IsStudioFurniture ? !OfficeFurniturePlan.ValidUnits(DrawingUnitsPerMeter)
    : DrawingUnitsPerMeter != 1 && DrawingUnitsPerMeter != 1000)
    throw new ArgumentException("وحدة هذا البند غير مدعومة.");
   if(IsPergola){OfficeNumbers.Positive(PergolaLengthMeters,"طول البرجولة بالمتر");OfficeNumbers.Positive(PergolaWidthMeters,"عرض البرجولة بالمتر");}
   if(Excluded!=0&&Excluded!=1) throw new ArgumentException("حالة البند غير صالحة.");
   if(Aci<1||Aci>255) throw new ArgumentException("لون ACI يجب أن يكون من 1 إلى 255.");
   if(string.IsNullOrWhiteSpace(HatchPattern)||HatchPattern.Length>255||HatchPattern.Any(char.IsControl)) throw new ArgumentException("أدخل اسم نمط تهشير صالحًا حتى 255 حرفًا.");
   // Called only for their checks on layer and block naming; the results are discarded.
   OfficeStandard.LayerFor(this);OfficeStandard.BlockName(this);
  }
  public string Encode() {
   Validate();
   var root = new XElement("officeItem", new XAttribute("version", "1"));
   // Writes every public instance field, Id included, but no properties, so MigratedShrubLength is
   // not stored.
   foreach (var f in typeof(OfficeItem).GetFields()) {
    object v = f.GetValue(this);
    // Doubles and shorts are written in the invariant culture, so 0.15 stays "0.15" under any
    // locale, which matches Decode's invariant parsing.
    root.Add(new XElement(f.Name, v is IFormattable x ? x.ToString(null, CultureInfo.InvariantCulture) : v));
   }
   return root.ToString(SaveOptions.DisableFormatting);
  }
  public static OfficeItem Decode(string xml) {
   // This size limit is repeated as MaxCharactersInDocument below.
   if(string.IsNullOrWhiteSpace(xml)||xml.Length>100000) throw new InvalidDataException("بيانات عنصر المكتب فارغة أو كبيرة جدًا.");
   XElement root;
   try{
    // DTDs are prohibited and there is no resolver, so entity declarations and external references
    // are refused.
    using var reader=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=100000});
    root=XElement.Load(reader,LoadOptions.None);
   }catch(XmlException ex){throw new InvalidDataException("بيانات XML لعنصر المكتب غير صالحة.",ex);}
   if(root.Name!="officeItem"||(string)root.Attribute("version")!="1") throw new InvalidDataException("إصدار بيانات عنصر المكتب غير مدعوم.");
   var item=new OfficeItem();
   foreach(var f in typeof(OfficeItem).GetFields()){
    var values=root.Elements(f.Name).ToList();
    // These listed fields may be missing and then keep their initializer defaults. Every other
    // field must appear exactly once.
    if(values.Count==0 && (f.Name=="HatchAngleDegrees"||f.Name=="LegendHatchScale"||f.Name=="Measurement"||
     f.Name=="StripWidthMeters"||f.Name=="PlantCatalogId"||f.Name=="SiteCatalogId"||f.Name=="Excluded"||
     f.Name=="SheetName"||f.Name=="PergolaLengthMeters"||f.Name=="PergolaWidthMeters"||f.Name=="StemThickness")) continue;
    if(values.Count!=1) throw new InvalidDataException("حقل عنصر المكتب مفقود أو مكرر: "+f.Name);
    // Elements that match no field are never looked up, so they are ignored.
    string s=values[0].Value;
    if(f.FieldType==typeof(string))f.SetValue(item,s);
    else if(f.FieldType==typeof(double)){
     if(!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out double n))
      throw new InvalidDataException("حقل عددي غير صالح: "+f.Name);
     f.SetValue(item,n);
    }else if(f.FieldType==typeof(short)){
     if(!short.TryParse(s,NumberStyles.Integer,CultureInfo.InvariantCulture,out short n))
      throw new InvalidDataException("حقل لون غير صالح.");
     f.SetValue(item,n);
    }
   }
   // Shrubs cannot be measured by length, so this switches to Area. Density is reset because its
   // unit would change from plants/m to plants/m²; the flag records the change.
   if(item.Category=="Shrub" && item.Measurement=="Length"){item.Measurement="Area";item.Density=0;item.MigratedShrubLength=true;}
   // Runs last, so values changed by the migration are checked as well.
   item.Validate();
   return item;
  }
 }
}
