/*
 * Turns a batch of surveyed point rows into tab or comma separated text with a header row and
 * fixed-decimal coordinates, then writes it through a temporary file moved onto the target.
 * WriteAtomic runs the access check, BuildText validates the batch options and formats each row
 * with Escape and Coordinate, and only then is the path examined. The export output uses only
 * Decimals from SurveyOptions, though Validate checks every field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools {
    public sealed class SurveyOptions {
        public int StartNumber = 1, Decimals = 4;
        public double TextHeight = 0.2;
        public string Prefix = "", TableTitle = "COORDINATES";
        /// <summary>
        /// MemberwiseClone gives a shallow copy, which fully separates these fields because they
        /// are all value types or immutable strings.
        /// </summary>
        public SurveyOptions Copy() { return (SurveyOptions)MemberwiseClone(); }
        /// <summary>
        /// Throws ArgumentException when any range fails: StartNumber at least 1, Decimals 0 to 12
        /// (the same range as Coordinate), a finite TextHeight from 0.000001 to 1000000, a Prefix
        /// (null allowed) of up to 40 characters, and a non-blank TableTitle of up to 120
        /// characters, neither containing control characters.
        /// </summary>
        public void Validate() {
            if (StartNumber < 1) throw new ArgumentException("رقم البداية عدد صحيح موجب.");
            if (Decimals < 0 || Decimals > 12) throw new ArgumentException("المنازل العشرية من صفر إلى 12.");
            if (double.IsNaN(TextHeight) || double.IsInfinity(TextHeight) || TextHeight < 0.000001 || TextHeight > 1000000) throw new ArgumentException("ارتفاع النص موجب من 0.000001 إلى مليون بوحدة الرسم.");
            if ((Prefix ?? "").Length > 40 || (Prefix ?? "").Any(char.IsControl)) throw new ArgumentException("بادئة الرقم حتى 40 حرفًا دون علامات تحكم أو أسطر جديدة.");
            if (string.IsNullOrWhiteSpace(TableTitle) || TableTitle.Length > 120 || TableTitle.Any(char.IsControl)) throw new ArgumentException("عنوان الجدول من 1 إلى 120 حرفًا دون أسطر جديدة.");
        }
    }

    public sealed class SurveyRow { public int Number; public string Name; public Point3d Position; public ObjectId PointId, LabelId; }
    public sealed class SurveyBatch { public string BatchId; public ObjectId TableId; public SurveyOptions Options; public List<SurveyRow> Rows = new List<SurveyRow>(); }
    public static class SurveyExport {
        /// <summary>
        /// Rounds half to even, so 0.125 with 2 decimals gives "0.12". A result of negative zero
        /// compares equal to 0 and is replaced by positive zero so it is not printed as "-0.0000".
        /// The invariant culture keeps the decimal point a dot.
        /// </summary>
        public static string Coordinate(double value, int decimals) {
            if (double.IsNaN(value) || double.IsInfinity(value) || decimals < 0 || decimals > 12) throw new ArgumentException("إحداثي أو منازل عشرية غير صالحة.");
            double rounded = Math.Round(value, decimals, MidpointRounding.ToEven); if (rounded == 0) rounded = 0;
            return rounded.ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A field is quoted, with inner quotes doubled, only when it holds the active separator, a
        /// quote, CR or LF, so "a,b" is quoted in CSV mode but left as it is in tab mode.
        /// </summary>
        private static string Escape(string value, char separator) {
            return value.IndexOfAny(new[] { separator, '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
        /// <summary>
        /// Rows keep list order, a null row throws, a null name is written as an empty field, and
        /// every line ends with Environment.NewLine.
        /// </summary>
        public static string BuildText(SurveyBatch batch, bool csv = false) {
            if (batch == null || batch.Options == null || batch.Rows == null || batch.Rows.Count == 0) throw new ArgumentException("لا توجد دفعة نقاط صالحة للتصدير.");
            batch.Options.Validate(); char separator = csv ? ',' : '\t';
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Join(separator.ToString(), new[] { "POINT NO", "X", "Y", "Z" }));
            foreach (SurveyRow row in batch.Rows) {
                if (row == null) throw new ArgumentException("صف نقاط مفقود.");
                builder.AppendLine(string.Join(separator.ToString(), new[] { Escape(row.Name ?? "", separator), Coordinate(row.Position.X, batch.Options.Decimals), Coordinate(row.Position.Y, batch.Options.Decimals), Coordinate(row.Position.Z, batch.Options.Decimals) }));
            }
            return builder.ToString();
        }
        public static void WriteAtomic(string path, SurveyBatch batch, bool csv = false, bool overwrite = false) {
            AcademyAccess.Require();
            // The text is built before the path is checked, so an invalid batch fails before the
            // file system is touched.
            string text = BuildText(batch, csv);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("اختر مسار التصدير.");
            string fullPath = Path.GetFullPath(path), directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) throw new DirectoryNotFoundException("مجلد التصدير غير موجود.");
            if (File.Exists(fullPath) && !overwrite) throw new IOException("ملف التصدير موجود؛ لم تُسمح الكتابة فوقه.");
            // The temporary file sits in the target directory and has a unique GUID name, so the
            // later move never leaves the directory.
            string temporaryPath = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllText(temporaryPath, text, new UTF8Encoding(false));
                // When overwrite is false the move throws if the target has appeared since the
                // earlier existence check.
                File.Move(temporaryPath, fullPath, overwrite);
            } finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
    }
}
