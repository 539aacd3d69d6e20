/*
 * Generates sprinkler head candidates for a convex boundary, a polyline path or a circle, then
 * filters them against exclusion polygons and estimates coverage by sampling. Each candidate is a
 * point, a start angle in radians normalized to [0, 2π) and an arc in degrees; Covers reads the
 * two in the same units. Boundary and Along pass each head through Add, which merges
 * near-duplicate points and enforces the head cap. The generators and Coverage reject bad input
 * with ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbeno.OfficeTools;
/// <summary>
/// Maximum caps how many heads one layout may produce.
/// </summary>
internal static class IrrigationLayoutGeometry{internal const int Maximum=500;
private static bool Finite(double x)=>!double.IsNaN(x)&&!double.IsInfinity(x);
/// <summary>
/// The second modulo corrects C#'s negative remainder, so -π/2 becomes 3π/2.
/// </summary>
internal static double Norm(double a)=>(a%(2*Math.PI)+2*Math.PI)%(2*Math.PI);
/// <summary>
/// Positive when c lies left of the directed line a→b; divided by |ab| it gives c's signed distance
/// from that line.
/// </summary>
private static double Cross(LayoutPoint a,LayoutPoint b,LayoutPoint c)=>(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);
/// <summary>
/// Shoelace signed area, positive for counterclockwise vertex order.
/// </summary>
private static double Area(IReadOnlyList<LayoutPoint> p){double a=0;for(int i=0;i<p.Count;i++){var b=p[(i+1)%p.Count];a+=p[i].X*b.Y-b.X*p[i].Y;}return a/2;}
private static void Spacing(double spacing){if(!Finite(spacing)||spacing<=0)throw new ArgumentException("مسافة الرشاشات يجب أن تكون موجبة.");}
/// <summary>
/// After forcing counterclockwise order, every vertex off an edge must lie strictly left of it by
/// more than eps times the edge length, so reflex or collinear vertices throw. eps scales with
/// spacing so tolerances follow the drawing units.
/// </summary>
internal static List<LayoutCandidate> Boundary(IReadOnlyList<LayoutPoint> input,double spacing,bool triangular,double angle){Spacing(spacing);if(input.Count<3||input.Count>100)throw new ArgumentException("اختر حدودًا مغلقة من 3 إلى 100 ضلع مستقيم.");if(input.Any(p=>!Finite(p.X)||!Finite(p.Y))||!Finite(angle))throw new ArgumentException("إحداثيات الحدود أو اتجاه الشبكة غير صالح.");var b=input.ToList();if(Area(b)<0)b.Reverse();double eps=spacing*1e-8;for(int i=0;i<b.Count;i++){var s=b[i];var e=b[(i+1)%b.Count];if(s.Distance(e)<=eps)throw new ArgumentException("الحدود تحتوي نقاطًا مكررة.");for(int j=0;j<b.Count;j++)if(j!=i&&j!=(i+1)%b.Count&&Cross(s,e,b[j])<=eps*s.Distance(e))throw new ArgumentException("التوزيع الحالي يدعم مضلعًا محدبًا بدون ثقوب أو أضلاع متداخلة؛ قسّم المساحة إلى أجزاء محدبة.");}
// Each corner head aims along the outgoing edge with the interior angle as arc: square
// (0,0),(1,0),(1,1),(0,1) gives start 0, arc 90 at the first corner. Each edge then gets count-1
// inward half-circle heads: length 10 and spacing 4 give count 3, with heads at 10/3 and 20/3.
var result=new List<LayoutCandidate>();for(int k=0;k<b.Count;k++){var prev=b[(k+b.Count-1)%b.Count];var s=b[k];var e=b[(k+1)%b.Count];double start=Norm(Math.Atan2(e.Y-s.Y,e.X-s.X));double arc=Norm(Math.Atan2(prev.Y-s.Y,prev.X-s.X)-start)*180/Math.PI;foreach(double standard in new[]{45,90,135,180})if(Math.Abs(arc-standard)<1e-6)arc=standard;Add(result,new(s,start,arc),eps);double n=Math.Ceiling(s.Distance(e)/spacing);if(n>Maximum)throw new ArgumentException("عدد الرشاشات يتجاوز 500؛ زِد المسافة أو قسّم المساحة.");int count=(int)n;for(int i=1;i<count;i++)Add(result,new(new(s.X+(e.X-s.X)*i/count,s.Y+(e.Y-s.Y)*i/count),start,180),eps);}
// Rotating by -angle lets the grid be laid out axis-aligned; points are rotated back by +angle
// below.
double cos=Math.Cos(angle),sin=Math.Sin(angle);var rot=b.Select(v=>new LayoutPoint(v.X*cos+v.Y*sin,-v.X*sin+v.Y*cos)).ToList();
// A triangular row step of spacing·√3/2 makes neighbouring rows form equilateral triangles.
double minx=rot.Min(v=>v.X),maxx=rot.Max(v=>v.X),miny=rot.Min(v=>v.Y),maxy=rot.Max(v=>v.Y),rowStep=spacing*(triangular?Math.Sqrt(3)/2:1);double rows=Math.Ceiling((maxy-miny)/rowStep),cols=Math.Ceiling((maxx-minx)/spacing);if(rows*cols>100000)throw new ArgumentException("شبكة التوزيع كبيرة جدًا؛ زِد المسافة أو قسّم المساحة.");
// Rows start at 1, so no row sits on the lowest extent, and odd rows shift half a spacing when
// triangular. A full-circle head is kept only when its signed distance from every edge is at least
// 0.35·spacing.
for(int r=1;r<rows;r++)for(int c=0;c<=cols;c++){double x=minx+c*spacing+(triangular&&r%2==1?spacing/2:0),y=miny+r*rowStep;var p=new LayoutPoint(x*cos-y*sin,x*sin+y*cos);bool ok=true;for(int i=0;i<b.Count;i++){var s=b[i];var e=b[(i+1)%b.Count];if(Cross(s,e,p)/s.Distance(e)<spacing*.35){ok=false;break;}}if(ok)Add(result,new(p,0,360),eps);}
return result;}
internal static List<LayoutCandidate> Along(IReadOnlyList<LayoutPoint> p,bool closed,double spacing,double arc,bool right,double offset){Spacing(spacing);if(p.Count<2)throw new ArgumentException("المسار قصير.");if(!Finite(offset)||!Finite(arc)||arc<=0||arc>360||p.Any(v=>!Finite(v.X)||!Finite(v.Y)))throw new ArgumentException("إحداثيات أو قطاع أو إزاحة غير صالحة.");
// Closed paths include the edge from the last point back to the first.
var lengths=new List<double>();double total=0;for(int i=0;i<p.Count-(closed?0:1);i++){var d=p[i].Distance(p[(i+1)%p.Count]);if(d<1e-9)throw new ArgumentException("المسار يحتوي ضلعًا صفريًا.");lengths.Add(d);total+=d;}
// An open path needs an extra head at its end point, hence the +1.
double n=Math.Ceiling(total/spacing);if(n+(closed?0:1)>Maximum)throw new ArgumentException("عدد الرشاشات يتجاوز 500.");
// A closed path stops at count-1 because its last station equals the first. The start angle
// centres the arc on the offset side: along +x with arc 180, left gives start 0 (the +y half) and
// right gives π.
int count=(int)n;var result=new List<LayoutCandidate>();for(int j=0;j<=count-(closed?1:0);j++){double d=total*j/count;int i=0;for(;i<lengths.Count-1&&d>lengths[i];d-=lengths[i],i++);var a=p[i];var b=p[(i+1)%p.Count];double t=d/lengths[i],x=(b.X-a.X)/lengths[i],y=(b.Y-a.Y)/lengths[i],sign=right?-1:1;var point=new LayoutPoint(a.X+(b.X-a.X)*t-y*offset*sign,a.Y+(b.Y-a.Y)*t+x*offset*sign);Add(result,new(point,Norm(Math.Atan2(y,x)+sign*Math.PI/2-arc*Math.PI/360),arc),spacing*1e-8);}return result;}
/// <summary>
/// Each arc is centred on the direction back toward center: with count 4 and arc 90, the head at
/// angle 0 gets start 3π/4. These heads bypass Add, so near-duplicates are not merged.
/// </summary>
internal static List<LayoutCandidate> Circular(LayoutPoint center,int count,double radius,double arc,double start=0){if(count<1||count>Maximum||!Finite(radius)||radius<=0||!Finite(arc)||arc<=0||arc>360||!Finite(start)||!Finite(center.X)||!Finite(center.Y))throw new ArgumentException("أدخل عددًا من 1 إلى 500 ونصف قطر توزيع موجبًا وقطاعًا صالحًا.");var result=new List<LayoutCandidate>();for(int i=0;i<count;i++){double a=start+2*Math.PI*i/count;result.Add(new(new(center.X+radius*Math.Cos(a),center.Y+radius*Math.Sin(a)),Norm(a+Math.PI-arc*Math.PI/360),arc));}return result;}
/// <summary>
/// The first point wins: a later point within tolerance is dropped silently.
/// </summary>
internal static void Add(List<LayoutCandidate> list,LayoutCandidate value,double tolerance){if(list.Any(x=>x.Point.Distance(value.Point)<=tolerance))return;if(list.Count>=Maximum)throw new ArgumentException("عدد الرشاشات يتجاوز 500؛ زِد المسافة أو قسّم المساحة.");list.Add(value);}
/// <summary>
/// Reuses Boundary's vertex-count, finiteness, duplicate and convexity checks and discards its
/// result. A spacing of twice the extent leaves one segment per edge and no grid rows, so only
/// corner heads are built.
/// </summary>
internal static void ValidateExclusion(IReadOnlyList<LayoutPoint> polygon){if(polygon.Count<3)throw new ArgumentException("مضلع المنع يحتاج ثلاثة أضلاع على الأقل.");var scale=Math.Max(polygon.Max(p=>p.X)-polygon.Min(p=>p.X),polygon.Max(p=>p.Y)-polygon.Min(p=>p.Y));Boundary(polygon,Math.Max(scale*2,1e-6),false,0);}
/// <summary>
/// Points on an edge count as inside, and either vertex order works.
/// </summary>
internal static bool Contains(IReadOnlyList<LayoutPoint> polygon,LayoutPoint p){bool a=false,b=false;for(int i=0;i<polygon.Count;i++){double c=Cross(polygon[i],polygon[(i+1)%polygon.Count],p);if(c>1e-8)a=true;if(c<-1e-8)b=true;if(a&&b)return false;}return true;}
private static double SegmentDistance(LayoutPoint p,LayoutPoint a,LayoutPoint b){double x=b.X-a.X,y=b.Y-a.Y,d=x*x+y*y;if(d<=0)return p.Distance(a);double t=Math.Max(0,Math.Min(1,((p.X-a.X)*x+(p.Y-a.Y)*y)/d));return p.Distance(new(a.X+t*x,a.Y+t*y));}
/// <summary>
/// A polygon lying wholly inside the circle is caught by the edge-distance test.
/// </summary>
internal static bool CircleIntersects(IReadOnlyList<LayoutPoint> polygon,LayoutPoint center,double radius){if(Contains(polygon,center))return true;for(int i=0;i<polygon.Count;i++)if(SegmentDistance(center,polygon[i],polygon[(i+1)%polygon.Count])<=radius+1e-8)return true;return false;}
/// <summary>
/// Every exclusion is validated before any filtering. NoSpray zones drop heads whose full-radius
/// circle touches them, ignoring the arc; other zones drop only heads standing inside.
/// </summary>
internal static List<LayoutCandidate> Restrict(IEnumerable<LayoutCandidate> candidates,IReadOnlyList<LayoutExclusion> exclusions,Func<LayoutCandidate,double> radius){foreach(var item in exclusions)ValidateExclusion(item.Polygon);return candidates.Where(c=>!exclusions.Any(e=>e.NoSpray?CircleIntersects(e.Polygon,c.Point,radius(c)):Contains(e.Polygon,c.Point))).ToList();}
/// <summary>
/// Example with start 0 and arc 90: a sample at 45° passes, while one at -10° wraps to 350° and
/// fails.
/// </summary>
internal static bool Covers(LayoutCandidate head,double radius,LayoutPoint sample){var dx=sample.X-head.Point.X;var dy=sample.Y-head.Point.Y;var distance=head.Point.Distance(sample);if(distance>radius+1e-8)return false;if(distance<1e-8||head.Arc>=359.999999)return true;return Norm(Math.Atan2(dy,dx)-head.Start)<=head.Arc*Math.PI/180+1e-8;}
/// <summary>
/// Samples the centres of a resolution×resolution grid over the bounding box, so the default gives
/// up to 2500 samples. Only samples inside the boundary and outside NoSpray zones are counted.
/// </summary>
internal static LayoutCoverage Coverage(IReadOnlyList<LayoutPoint> boundary,IReadOnlyList<LayoutCandidate> candidates,Func<LayoutCandidate,double> radius,IReadOnlyList<LayoutExclusion> exclusions,int resolution=50){if(resolution<2||resolution>100)throw new ArgumentException("دقة عينات التغطية من 2 إلى 100.");double minx=boundary.Min(p=>p.X),maxx=boundary.Max(p=>p.X),miny=boundary.Min(p=>p.Y),maxy=boundary.Max(p=>p.Y);var result=new LayoutCoverage();for(int row=0;row<resolution;row++)for(int column=0;column<resolution;column++){var sample=new LayoutPoint(minx+(column+.5)*(maxx-minx)/resolution,miny+(row+.5)*(maxy-miny)/resolution);if(!Contains(boundary,sample)||exclusions.Any(e=>e.NoSpray&&Contains(e.Polygon,sample)))continue;result.Samples++;if(candidates.Any(c=>Covers(c,radius(c),sample)))result.Covered++;}return result;}
}
