/*
 * Small value holders for layout calculations: a 2-D point with straight-line distance, a
 * candidate point with start and arc values, an exclusion polygon with a flag, and a sample tally.
 */
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Runtime; using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; namespace Valbeno.OfficeTools;
internal readonly struct LayoutPoint {
    internal readonly double X,Y;
    internal LayoutPoint(double x,double y){X=x;Y=y;}
    internal double Distance(LayoutPoint b)=>Math.Sqrt((X-b.X)*(X-b.X)+(Y-b.Y)*(Y-b.Y));
}
internal sealed class LayoutCandidate {internal LayoutPoint Point;internal double Start,Arc;internal LayoutCandidate(LayoutPoint p,double s,double a){Point=p;Start=s;Arc=a;}}
internal sealed class LayoutExclusion {internal List<LayoutPoint> Polygon;internal bool NoSpray;}
internal sealed class LayoutCoverage {
    internal int Samples,Covered;
    internal int Uncovered=>Samples-Covered;
    /// <summary>
    /// Zero samples report 0 rather than dividing by zero; 3 of 4 covered gives 75.
    /// </summary>
    internal double Percent=>Samples==0?0:100.0*Covered/Samples;
}
