/*
 * Carries one action's inputs as public fields set directly by whoever builds it, and only the
 * width and text height start with values.
 */
using System;
using System.Collections.Generic;

namespace Valbeno.OfficeTools
{
    internal sealed class OfficeActionRequest
    {
        public Autodesk.AutoCAD.ApplicationServices.Document Document;
        public OfficeItem Item;
        public string Action;
        public string LibrarySource;
        public string LibrarySymbol;
        public string PlantDestination;
        /// <summary>
        /// Action&lt;...&gt; here still names the System delegates, because the string field named
        /// Action takes no type arguments.
        /// </summary>
        public Action<string> Completed;
        public Action<OfficeItem> Loaded;
        public List<OfficePlantCatalogEntry> Plants;
        public List<OfficeSiteCatalogEntry> SiteEntries;
        public OfficeFurniturePlan Furniture;
        public double Units;
        public List<string> ItemIds;
        public double WidthMeters = 3.0;
        public double TextHeight = 0.25;
    }
}
