/*
 * FurnitureTemplate holds a fixed key, default size and style list, and derives its seating and
 * chair flags only by comparing the key with literal strings. FurnitureOptions is a mutable record
 * of one user's choices that refers back to a template, with preset defaults for tread, seat
 * depth, gravel width, floor module, fire diameter, planters and floor finish.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools
{
    internal sealed class FurnitureTemplate
    {
        internal readonly string Key;
        public string Name { get; }
        internal readonly double Length, Width;
        internal readonly string[] Styles;

        internal FurnitureTemplate(string key, string name, double length, double width, params string[] styles)
        {
            Key = key; Name = name; Length = length; Width = width; Styles = styles;
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so a key of "Lounge" yields false.
        /// </summary>
        internal bool Seating { get { return this.Key == "lounge" || this.Key == "sunken"; } }
        internal bool Chairs { get { return this.Key == "dining" || this.Key == "pool"; } }
        /// <summary>
        /// Middle simply mirrors Seating, so the two never differ.
        /// </summary>
        internal bool Middle { get { return this.Seating; } }
    }

    internal sealed class FurnitureOptions
    {
        internal FurnitureTemplate Template;
        internal int Style, Count, Center, Steps, ExtraChairs;
        internal double Length, Width, SofaLength, ReturnLength, Rotation;
        /// <summary>
        /// This field has no initializer, so it stays null until assigned.
        /// </summary>
        internal bool[] Sides;
        internal double EntryWidth;
        internal double Tread = 0.30;
        internal bool Gravel;
        internal double SeatDepth = 0.68, GravelWidth = 0.20;
        internal double FloorModule = 1.0;
        internal double FireDiameter = 1.35;
        internal bool EntryPlanters = true;
        internal int FloorFinish = 1;
    }
}
