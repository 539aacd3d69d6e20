/*
 * Holds the settings for printed sheets and the per-layer visibility rows chosen for them.
 */
using System;
using System.Collections.Generic;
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
}
