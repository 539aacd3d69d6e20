/*
 * Carries the options for one callout run: document, unit factor, text height, scope, chaining,
 * label choice, category and completion callback.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools;

internal sealed class ShopCalloutRequest
{
    internal Document? Document;
    internal double Units;
    internal double TextHeight;
    internal bool EntireDrawing;
    internal bool Connect;
    internal bool UseName;
    internal string? Category;
    internal Action<string>? Completed;
}
