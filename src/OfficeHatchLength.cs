/*
 * Turns a hatch's area in drawing units into a strip length in meters for linear hardscape items.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace Valbeno.OfficeTools {
 internal static class OfficeHatchLength {
  internal static double Measure(Hatch hatch, OfficeItem item) {
   item.RequireMaterialWidth();
   // Example: an area of 1,500,000 at 1000 units per meter gives 1.5 m², and a width of 0.15 m
   // gives 10 m.
   double f = item.DrawingUnitsPerMeter, length = hatch.Area / f / f / item.StripWidthMeters;
   if (length <= 0 || double.IsNaN(length) || double.IsInfinity(length))
    throw new ArgumentException("مساحة هاتش الشريط غير صالحة لحساب الطول.");
   return length;
  }
 }
}
