/*
 * A data holder that callers fill in; both text properties read Item, so Item must be set before
 * either is read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Valbeno.OfficeTools
{
    internal sealed class OfficeQuantity
    {
        public OfficeItem Item;
        public int Count;
        public double AreaM2;
        public double LengthM;
        public double PlantCount;
        public double Quantity;
        public string Unit;
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// Text appears only for a measured plant with a positive density; the format keeps up to
        /// three decimals, so 2.50 prints as 2.5.
        /// </summary>
        public string DensityText => Item.IsMeasured && Item.IsPlant && Item.Density > 0
            ? Item.Density.ToString("0.###", CultureInfo.InvariantCulture) + " " + Item.DensityUnit
            : "";

        /// <summary>
        /// The same format prints a Quantity of 12.3456 as 12.346, followed by the Unit.
        /// </summary>
        public string MeasuredText => Item.IsMeasured
            ? Quantity.ToString("0.###", CultureInfo.InvariantCulture) + " " + Unit
            : "";
    }
}
