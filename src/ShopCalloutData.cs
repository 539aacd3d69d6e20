/*
 * Holds one shop callout's label, category, quantity, count, block flag and centers.
 */
namespace Valbeno.OfficeTools;
sealed class ShopCalloutData{internal string Label;internal System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> Centers=new();internal string Category;internal string Quantity;internal bool IsBlock;internal int Count;}
