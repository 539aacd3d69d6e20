/*
 * Builds a top-view plan of an outdoor furniture layout from a FurnitureOptions value and stores
 * it as an AutoCAD block definition. Build checks sizes and counts, then chooses a drawing routine
 * by the template key. Each routine appends strokes to the shared Strokes list through a few shape
 * helpers. Chairs and sofas are drawn around the origin and then rotated and moved as a group,
 * selected by the index where they started. Build then sets the name, size text, description and
 * rotation, and hashes the geometry into a catalogue id. CreateBlock turns the collected strokes
 * into polylines inside a named block in a drawing database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valbeno.OfficeTools {
internal sealed class OfficeFurniturePlan {
    /// <summary>
    /// The single drawing buffer every helper appends to. MoveGroup and ColorFrom act on the range
    /// from a recorded start index to the end of this list, so a group must be finished before
    /// anything else is appended.
    /// </summary>
    internal readonly List<Stroke> Strokes = new();
    internal string Name, Description, Size;
    internal string CatalogId; internal double Rotation, LayoutLength, LayoutWidth;
    /// <summary>
    /// One polyline in plan units (metres before any scaling). Points is modified in place by
    /// MoveGroup. ColorIndex stays 0 unless ColorFrom sets it, and AutoCAD treats colour index 0 as
    /// ByBlock.
    /// </summary>
    internal sealed class Stroke {
        internal readonly Point2d[] Points; internal readonly bool Closed, Accent; internal short ColorIndex;
        internal Stroke(Point2d[] points, bool closed, bool accent) { Points = points; Closed = closed; Accent = accent; }
    }
    /// <summary>
    /// Key is the value Build and Lounge branch on. The style names are indexed by
    /// FurnitureOptions.Style, and Build rejects any index outside that list.
    /// </summary>
    internal static readonly FurnitureTemplate[] Templates = new[] {
        new FurnitureTemplate("dining","طاولة طعام وكراسي",2.5,1.1,"مستطيلة","مستديرة / بيضاوية","على شكل كبسولة"),
        new FurnitureTemplate("pergola","برجولة",4,5,"مستطيلة","مربعة","سداسية","دائرية"),
        new FurnitureTemplate("sunken","جلسة غاطسة",6.1,6.9,"مستطيلة","سداسية","مستديرة"),
        new FurnitureTemplate("lounge","جلسة حسب الطلب",4.5,4,"كنبة وكراسي","كنبة متصلة L أو U","كنب منفصل"),
        new FurnitureTemplate("pool","شازلونج حمام سباحة",2.1,0.76,"تنجيد","شرائح خشبية"),
        new FurnitureTemplate("shade","شمسية خارجية",3,3,"دائرية","مربعة","ثمانية الأضلاع"),
        new FurnitureTemplate("play","ألعاب أطفال",3.6,2.2,"مرجيحة مزدوجة","زحليقة بمنصة","لعبة توازن","بيت ألعاب"),
        new FurnitureTemplate("kitchen","مطبخ خارجي",3.6,2.4,"خطي","حرف L","حرف U مع بار"),
        new FurnitureTemplate("chair","كرسي خارجي منفرد",0.62,0.63,"كرسي طعام","كرسي استرخاء"),
        new FurnitureTemplate("fire","جلسة نار / موقد",1.05,1.05,"دائري","مربع")};
    /// <summary>
    /// Indexed by FloorFinish. Index 0 means no paving is drawn. SunkenPaving staggers joints for
    /// finishes 2 and 3, and halves the row height for finish 3.
    /// </summary>
    internal static readonly string[] Finishes = { "بدون تقسيم", "رخام", "بورسلين خارجي", "حجر طبيعي" };

    void Path(bool closed,bool accent,params Point2d[] points) => Strokes.Add(new Stroke(points,closed,accent));
    void Segment(double x,double y,double a,double b,bool detail=false)=>Path(false,detail,new Point2d(x,y),new Point2d(a,b));
    /// <summary>
    /// Axis-aligned rectangle centred on (x,y), traced counterclockwise from the lower-left corner.
    /// </summary>
    void Box(double x,double y,double w,double h,bool detail=false)=>Path(true,detail,new Point2d(x-w/2,y-h/2),new Point2d(x+w/2,y-h/2),new Point2d(x+w/2,y+h/2),new Point2d(x-w/2,y+h/2));
    /// <summary>
    /// Samples an ellipse at evenly spaced angles starting on the +x axis. A small point count
    /// gives a polygon: 6 gives a hexagon, 8 an octagon, and 5 the tiny gravel dots.
    /// </summary>
    void Oval(double x,double y,double w,double h,int points=48,bool detail=false)=>Path(true,detail,Enumerable.Range(0,points).Select(i=>{double a=2*Math.PI*i/points;return new Point2d(x+w/2*Math.Cos(a),y+h/2*Math.Sin(a));}).ToArray());
    void Rounded(double x,double y,double w,double h,double radius,bool detail=false) {
        // The radius is capped just below half the shorter side, so opposite corner arcs never
        // cross. For example, w=0.5, h=0.3, radius 0.2 gives r=0.14985.
        double r=Math.Min(radius,Math.Min(w,h)/2*0.999); var pts=new List<Point2d>();
        // Corners go +x+y, −x+y, −x−y, +x−y. Each gets seven points over a quarter turn, so the
        // outline is one counterclockwise 28-point loop.
        for(int corner=0;corner<4;corner++) {
            double cx=x+(corner==0||corner==3?1:-1)*(w/2-r), cy=y+(corner<2?1:-1)*(h/2-r);
            for(int s=0;s<=6;s++){double a=(corner+s/6.0)*Math.PI/2;pts.Add(new Point2d(cx+r*Math.Cos(a),cy+r*Math.Sin(a)));}
        }
        Path(true,detail,pts.ToArray());
    }
    /// <summary>
    /// Rotates every point from index start onward about the origin by angle, then translates it by
    /// (x,y). Callers must therefore draw the group centred on the origin.
    /// </summary>
    void MoveGroup(int start,double x,double y,double angle) {
        double s=Math.Sin(angle),c=Math.Cos(angle);
        for(int i=start;i<Strokes.Count;i++)for(int j=0;j<Strokes[i].Points.Length;j++) {
            var p=Strokes[i].Points[j]; Strokes[i].Points[j]=new Point2d(x+p.X*c-p.Y*s,y+p.X*s+p.Y*c);
        }
    }
    void Chair(double x,double y,double w,double d,double angle=0,bool low=false) {
        // The chair is drawn unrotated with its back band at −y. At angle 0 it faces +y. The low
        // variant adds two arm strips.
        int start=Strokes.Count; Rounded(0,0,w,d,d*0.13); Rounded(0,d*0.04,w*0.76,d*0.66,d*0.09,true); Rounded(0,-d*0.37,w*0.88,d*0.22,d*0.08);
        if(low){Box(-w*0.44,0,w*0.10,d*0.62,true);Box(w*0.44,0,w*0.10,d*0.62,true);} MoveGroup(start,x,y,angle);
    }
    void Sofa(double x,double y,double length,double depth,double angle=0) {
        int start=Strokes.Count; Rounded(0,0,length,depth,0.09); Rounded(0,-depth*0.34,length*0.92,depth*0.21,0.07);
        Box(-length/2+0.09,0,0.12,depth*0.68,true);Box(length/2-0.09,0,0.12,depth*0.68,true);
        // The cushion count keeps each cushion at or below 0.86 m across the length left after
        // 0.30 m of arms. For example, length 2.0 gives ceil(1.70/0.86)=2 cushions of 0.85 m.
        int cushions=Math.Max(1,(int)Math.Ceiling((length-0.30)/0.86)); double cw=(length-0.30)/cushions;
        for(int i=0;i<cushions;i++) Rounded((i-(cushions-1)/2.0)*cw,depth*0.10,cw*0.91,depth*0.59,0.055,true);
        MoveGroup(start,x,y,angle);
    }
    void Fire(double x,double y,double w,double h,bool square=false) {
        if(square){Rounded(x,y,w,h,0.07);Rounded(x,y,w*0.74,h*0.74,0.06,true);} else {Oval(x,y,w,h);Oval(x,y,w*0.75,h*0.75,32,true);}
        // Adds three open three-point accent strokes, spaced 0.15·w apart about the centre, over
        // either base shape.
        for(int i=0;i<3;i++){double off=((i-1)*w*0.15);Path(false,true,new Point2d(x+off-w*0.06,y-h*0.15),new Point2d(x+off+w*0.055,y+h*0.02),new Point2d(x+off,y+h*0.19));}
    }


    void Dining(FurnitureOptions o,double w,double h) {
        // Style 1 is an elliptical top. Style 2 uses a corner radius of h/2, which Rounded caps
        // just under half the short side, giving capsule ends. Other styles get 0.08 m corners.
        if(o.Style==1){Oval(0,0,w,h);Oval(0,0,w*0.94,h*0.93,48,true);}
        else{double r=o.Style==2?h/2:0.08;Rounded(0,0,w,h,r);Rounded(0,0,w*0.95,h*0.92,r*0.92,true);}
        // On the elliptical table, chairs are spread evenly round the ellipse starting at the top
        // (π/2). Each is set 0.32 m outside the edge and turned a quarter turn past its angle so
        // it faces inward.
        if(o.Style==1) for(int i=0;i<o.Count;i++){double a=Math.PI/2+Math.PI*2*i/o.Count;Chair((w/2+0.32)*Math.Cos(a),(h/2+0.32)*Math.Sin(a),0.43,0.49,a+Math.PI/2);}
        else {
            // As many chairs as fit at 0.55 m each go on both long sides, up to half the count.
            // The rest go at the ends. For example, w=2.5 and Count=5 gives each=min(4,2)=2 and
            // one end chair.
            int each=Math.Min((int)(w/0.55),o.Count/2),cornerCount=o.Count-each*2;
            for(int i=0;i<each;i++){double x=(i-(each-1)/2.0)*w/each;Chair(x,h/2+.31,.43,.49,Math.PI,false);Chair(x,-h/2-.31,.43,.49,0,false);}
            // End chairs alternate, with even i on the +x end and odd i on the −x end.
            for(int i=0;i<cornerCount;i++){int side=i%2==0?1:-1;Chair(side*(w/2+.31),0,.43,.49,side*Math.PI/2,false);}
        }
    }
    void Pergola(double w,double h,int style) {
        // Style 2 draws a hexagon and style 3 a circle. Both get six posts at 43% of the
        // half-sizes, rafters to the centre and a hub. Build has already forced h=w for style 3.
        if(style>=2){Oval(0,0,w,h,style==2?6:48);Oval(0,0,w*.91,h*.91,style==2?6:48,true);
            for(int i=0;i<6;i++){double ang=2*Math.PI*i/6,x=w*.43*Math.Cos(ang),y=h*.43*Math.Sin(ang);Box(x,y,.14,.14);Segment(0,0,x,y,true);}Oval(0,0,.18,.18,16);return;}
        // The beam count keeps spacing at or below 0.29 m. For example, w=4 gives 14 bays and
        // therefore 13 interior rafter lines.
        Box(0,0,w,h);Box(0,0,w*.94,h*.94,true);int beams=(int)Math.Ceiling(w/.29);
        for(int i=1;i<beams;i++){double x=(i/(double)beams-.5)*w*.94;Segment(x,-h*.469,x,h*.469,true);}
        foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1})Box(sx*w*.44,sy*h*.44,.19,.19);
    }
    void Lounge(FurnitureOptions o,double w,double h) {
        // A rectangular sunken seat has its own routine and skips all the sofa logic below. Its
        // extra chairs stand beside the entry, as the loop below places them on a sunken seat.
        if(o.Template.Key=="sunken"&&o.Style==0){RectangularSunken(o,w,h);for(int i=0;i<o.ExtraChairs;i++)Chair(((i==0)?-1:1)*(w/2-.67),-(h/2-.58)+.35,.61,.62,0,true);return;}
        if(o.Template.Key=="sunken") {
            // Round and hexagonal sunken seats get an outer ring, an inner edge 0.28 m smaller,
            // and steps that start near the bottom edge.
            int points=o.Style==1?6:48; Oval(0,0,w,h,points);Oval(0,0,w-.28,h-.28,points,true); Steps(0,-h*(o.Style==1?.425:.47),.68,o.Steps);
        }
        bool circular=o.Template.Key=="sunken" && o.Style!=0;
        // Seats sit 0.90 m inside the edge on the round sunken ring and 0.58 m inside otherwise.
        // seatX and seatY are the centre lines of the side and top/bottom seats.
        double seatX=w/2-(circular?.90:.58),seatY=h/2-(circular?.90:.58);
        double main=o.SofaLength,ret=o.ReturnLength;
        if(circular) { if(main>w*.70 || ret>h*.67) throw new ArgumentException("قصّر الكنبة أو الضلع ليتّسع داخل حافة الجلسة."); }
        bool singles=o.Template.Key=="lounge" && o.Style==0;
        // Sides[0] is the top, Sides[1] the +x side, Sides[2] the bottom and Sides[3] the −x side.
        // The joined L/U sofa is used only when the top is chosen. A separate bottom sofa is then
        // added if Sides[2] is set.
        if(o.Template.Key=="lounge" && o.Style==1 && o.Sides[0]) {
            JoinedSofa(seatY,main,ret,.76,o.Sides[1],o.Sides[3]); if(o.Sides[2]) Sofa(0,-seatY,main,.76,0);
        } else {
            if(o.Sides[0])Sofa(0,seatY,main,.76,Math.PI); if(o.Sides[1]) { if(singles)Chair(seatX,0,.62,.64,Math.PI/2,true);else Sofa(seatX,0,ret,.76,Math.PI/2); }
            // On a sunken seat the bottom side, where the steps are drawn, never gets a sofa.
            if(o.Sides[2] && o.Template.Key!="sunken")
                { if(singles){Chair(-.40,-seatY,.61,.64,0,true);Chair(.40,-seatY,.61,.64,0,true);}else Sofa(0,-seatY,main,.76,0); }
            if(o.Sides[3]) { if(singles)Chair(-seatX,0,.62,.64,-Math.PI/2,true);else Sofa(-seatX,0,ret,.76,-Math.PI/2); }
        }
        for(int i=0;i<o.ExtraChairs;i++) {
            // Extra lounge chairs are centred along the bottom seat line at 0.75 m spacing. For
            // example, 3 chairs land at x = −0.75, 0 and 0.75.
            double x=(i-(o.ExtraChairs-1)/2.0)*.75;
            // On sunken seats the first extra chair goes to the −x side and any other to the +x
            // side, beside the entry.
            if(o.Template.Key=="sunken") Chair(((i==0)?-1:1)*(w/2-(circular?.85:.67)),-seatY+.35,.61,.62,0,true);
            else Chair(x,-seatY,.61,.62,0,true);
        }
        if(o.Center==1) Fire(0,0,.92,.92);
        if(o.Center==2) { Rounded(0,0,1.1,.69,.09); Rounded(0,0,1.02,.61,.08,true); }
    }

    /// <summary>
    /// True when the factor is one that UnitsPerMeter gives for a drawing unit, within 1e-8.
    /// </summary>
    internal static bool ValidUnits(double units) => new[]{UnitsValue.Meters,UnitsValue.Millimeters,UnitsValue.Centimeters,UnitsValue.Inches,UnitsValue.Feet}.Any(u=>Math.Abs(UnitsPerMeter(u,0)-units)<=1e-8);
    /// <summary>
    /// Returns drawing units per metre. Undefined units take the caller's fallback. Any unit not
    /// listed throws.
    /// </summary>
    internal static double UnitsPerMeter(UnitsValue unit,double fallback) {
        switch (unit){case UnitsValue.Undefined:return fallback;case UnitsValue.Meters:return 1;case UnitsValue.Millimeters:return 1000;case UnitsValue.Centimeters:return 100;case UnitsValue.Inches:return 39.37007874015748;case UnitsValue.Feet:return 3.280839895013123;default:throw new ArgumentException("وحدة الرسم غير مدعومة للفرش. استخدم مترًا أو سنتيمترًا أو مليمترًا أو بوصة أو قدمًا.");}
    }
    /// <summary>
    /// A requested entry width of 0 means a default proportion of the span. For example, w=6.1
    /// gives 3.7.
    /// </summary>
    internal static double SunkenEntry(double span,double requested){return requested==0?span*37/61:requested;}
    void RectangularSunken(FurnitureOptions o,double w,double h) {
        // Checks every sunken-only option in one step. The entry may be 0 (meaning default), and
        // the fire diameter must leave 0.40 m on each side of the shorter span.
        if(!InRange(o.Tread,.20,.50) || !InRange(o.SeatDepth,.40,1.10) || !InRange(o.EntryWidth,0,w-.16) || o.FloorFinish<0 || o.FloorFinish>=Finishes.Length || !InRange(o.FloorModule,.25,3) || (o.Gravel && !InRange(o.GravelWidth,.10,1)) || (o.Center==1 && !InRange(o.FireDiameter,.40,Math.Min(w,h)-.80))) throw new ArgumentException("راجع عرض السلم وعمق الدرجة والمقعد، ومقاسات التشطيب والموقد.");
        // The stair flight fills the band from the bottom edge −b up to landing. For example, with
        // h=6.9, 3 treads of 0.30 give landing = −3.45+0.90 = −2.55.
        double a=w/2,b=h/2,s=o.SeatDepth,entry=SunkenEntry(w,o.EntryWidth),stairWay=o.Tread*o.Steps,landing=-b+stairWay;
        // At least two seat depths plus 1 m must remain between the landing and the top edge. With
        // b=3.45 and s=0.6 the landing must be below 1.25.
        if(landing>=b-2*s-1) throw new ArgumentException("قلّل عدد الدرجات أو عمقها لتوفير مساحة للجلسة.");
        if(entry<.60 || (o.EntryPlanters && (w-entry)/2<.40)) throw new ArgumentException("اضبط عرض السلم واترك 40 سم على الأقل لكل حوض عند تفعيل الأحواض.");
        bool top=o.Sides[0],right=o.Sides[1],left=o.Sides[3];
        // x1..x2 and landing..y1 bound the open floor left inside the seats. cy is that floor's
        // vertical centre, where the fire or table goes. fire is the fire radius, or 0 when there
        // is none.
        double x1=-a+(left?s:0),x2=a-(right?s:0),y1=b-(top?s:0),fire=o.Center==1?o.FireDiameter/2:0,cy=(landing+y1)/2;
        if(fire>0 && (fire+.15 > Math.Min(-x1,x2) || fire+.15>(y1-landing)/2)) throw new ArgumentException("قطر موقد النار أكبر من المساحة المتاحة بين المقعد والسلم.");
        // Paving is drawn before the outlines. It is coloured by index range, so only the joint
        // strokes it added take colour 8.
        if(o.FloorFinish>0){int first=Strokes.Count;SunkenPaving(x1,x2,landing,y1,o.FloorModule,o.FloorFinish,cy,fire);ColorFrom(first,8);}
        Box(0,0,w,h);Segment(-a,landing,a,landing);
        // Only interior tread lines are drawn. The bottom edge and the landing line already close
        // the flight.
        for(int i=1;i<o.Steps;i++)Segment(-entry/2,-b+i*o.Tread,entry/2,-b+i*o.Tread,true);
        Segment(-entry/2,-b,-entry/2,landing);Segment(entry/2,-b,entry/2,landing);
        if(o.EntryPlanters) foreach(int sign in new[]{-1,1}) {
            double width=a-entry/2,x=sign*(entry/2+width/2),y=-b+stairWay/2;
            // Each planter fills the strip between the stair side and the outer edge, inset 0.04
            // m, with a plant mark sized from its shorter side.
            Box(x,y,width-.08,stairWay-.08,true);PlantMark(x,y,Math.Min(width,stairWay)*.35);
        }
        // With Sides[0] set, the seating is one joined outline. Without it, the Sides[3] and
        // Sides[1] seats are drawn as separate strips from the landing to the top edge.
        if(top)BuiltInSeat(a,b,s,landing,left,right);else{if(left)SeatArm(-a+s/2,landing,b,s);if(right)SeatArm(a-s/2,landing,b,s);}
        if(o.Gravel){int gravel=Strokes.Count;double g=o.GravelWidth;
            // Places ceil(span/0.17) dot pairs evenly along one gravel band. It reads g from the
            // enclosing scope to offset the second dot across the band.
            void GravelDots(double span,double fixedAxis,bool horizontal){
                int dots=(int)Math.Ceiling(span/.17),index;
                for(index=0;index<dots;index++){
                    double axis=((index+.5)/dots-.5)*span;
                    double horizontalX=horizontal?axis:fixedAxis,horizontalY=horizontal?fixedAxis:axis;
                    Oval(horizontalX,horizontalY,.046,.031,5,true);
                    Oval(horizontal?horizontalX+.04:horizontalX+g*.17,horizontal?horizontalY+g*.17:horizontalY+.04,.029,.033,5,true);
                }
            }
            // The gravel band lies outside the given size. The outer box grows by g on every side.
            Box(0,0,w+2*g,h+2*g);
            GravelDots(w+g,b+g/2,true);GravelDots(w+g,-b-g/2,true);
            GravelDots(h,a+g/2,false);GravelDots(h,-a-g/2,false);ColorFrom(gravel,8);
        }
        if(o.Center==1) SunkenFire(cy,o.FireDiameter);
        if(o.Center==2) Rounded(0,cy,1.10,.69,.09);
    }
    static bool InRange(double value,double min,double max){return value>=min && value<=max;}
    void ColorFrom(int first,short aci){for(int i=first;i<Strokes.Count;i++)Strokes[i].ColorIndex=aci;}
    void BuiltInSeat(double a,double b,double depth,double tip,bool left,bool right) {
        // Traces one closed outline: the top edge, then optional arms down to tip along each side,
        // joined by the inner seat edge at b−depth.
        var pts=new List<Point2d>{new(-a,b),new(a,b)};
        if(right)pts.AddRange(new[]{new Point2d(a,tip),new Point2d(a-depth,tip)});
        pts.Add(new(right?a-depth:a,b-depth));pts.Add(new(left?-a+depth:-a,b-depth));
        if(left)pts.AddRange(new[]{new Point2d(-a+depth,tip),new Point2d(-a,tip)});
        Path(true,false,pts.ToArray());double x1=-a+(left?depth:0),x2=a-(right?depth:0);
        Box((x1+x2)/2,b-depth/2,x2-x1-.12,depth-.16,true);
        // Divider lines split the seat run into cushions no wider than 0.90 m. For example, a 4.9
        // m run gives 6 cushions and 5 lines.
        int cushions=(int)Math.Ceiling((x2-x1)/.90);
        for(int i=1;i<cushions;i++){double x=x1+(x2-x1)*i/cushions;Segment(x,b-depth+.08,x,b-.08,true);}
        // The arms are drawn without their own outline because the closed polygon above already
        // encloses them.
        if(left)SeatArm(-a+depth/2,tip,b-depth,depth,false);if(right)SeatArm(a-depth/2,tip,b-depth,depth,false);
    }
    void SeatArm(double x,double bottom,double top,double depth,bool outline=true) {
        double h=top-bottom;
        // Callers that already drew an enclosing outline pass outline=false, so the edge is not
        // drawn twice.
        if(outline) Box(x,(bottom+top)/2,depth,h);
        Box(x,(bottom+top)/2,depth-.16,h-.13,true);
        int cushions=(int)Math.Ceiling(h/.90);
        for(int i=1;i<cushions;i++){double y=bottom+h*i/cushions;Segment(x-depth/2+.08,y,x+depth/2-.08,y,true);}
    }
    void PlantMark(double x,double y,double r) {
        int start=Strokes.Count;
        for(int i=0;i<13;i++){
            double a=i*2*Math.PI/13,cos=Math.Cos(a),sin=Math.Sin(a);
            // Each of the 13 petals is a closed four-point shape. It runs from near the centre,
            // out to one side, to the tip at radius r, and back along the other side.
            Point2d otherEdge=new Point2d(x+r*.13*cos,y+r*.13*sin),otherBulge=new Point2d(x+r*(.58*cos+.16*sin),y+r*(.58*sin-.16*cos)),gap=new Point2d(x+r*(.58*cos-.16*sin),y+r*(.58*sin+.16*cos)),bulge=new Point2d(x+r*cos,y+r*sin);
            Path(true,true,otherEdge,otherBulge,bulge,gap);
        }
        ColorFrom(start,3);
    }
    void SunkenPaving(double x1,double x2,double y1,double y2,double module,int finish,double cy,double radius) {
        void Joint(double a,double i,double fixedAxis,bool horizontal) {
            // Draws one joint piece along the fixed axis. Pieces shorter than 1 mm are skipped, so
            // a joint fully covered by the fire leaves nothing.
            void Part(double p,double q){if(q-p<.001)return;if(horizontal)Segment(p,fixedAxis,q,fixedAxis,true);else Segment(fixedAxis,p,fixedAxis,q,true);}
            double offset=horizontal?fixedAxis-cy:fixedAxis;
            // Joints are cut around a fire circle centred at (0,cy). With radius 0, every offset
            // satisfies |offset| ≥ 0, so every joint is drawn whole.
            if(Math.Abs(offset)>=radius){Part(a,i);return;}
            // halfWidth is the half chord where the joint crosses the circle. For example, radius
            // 0.5 and a joint 0.3 from the centre gives a gap from −0.4 to +0.4 around the centre.
            double halfWidth=Math.Sqrt(radius*radius-offset*offset),around=horizontal?0:cy;
            Part(a,Math.Min(i,around-halfWidth));
            Part(Math.Max(a,around+halfWidth),i);
        }
        // Rows are module high, or half a module for finish 3. The number of rows rounds up, and
        // the last row is clipped at y2.
        double course=finish==3?module/2:module;
        for(int i=(int)Math.Ceiling((y2-y1)/course),index=0;index<i;index++){
            double y=y1+index*course;
            double yEnd=Math.Min(y2,y+course);
            // The first row starts on the landing line, so it gets no joint of its own.
            if(index>0) Joint(x1,x2,y,true);
            // For finishes 2 and 3, odd rows shift their vertical joints by half a module to give
            // a running bond.
            double offset=finish>=2 && index%2==1 ? module/2 : module;
            for(double x=x1+offset;x<x2-.001;x+=module) Joint(y,yEnd,x,false);
        }
    }
    void SunkenFire(double y,double size) {
        // Maps points from a fixed 224-unit-wide source frame centred at (140,162) to the
        // requested size. It flips the vertical axis and centres the figure at (0,y).
        Point2d P(double x,double v) => new((x-140)*size/224, y+(162-v)*size/224);
        int start=Strokes.Count;
        // Only the outer ring takes colour 2. The inner ring is drawn after that ColorFrom call,
        // so it keeps 0.
        Oval(0,y,size,size);ColorFrom(start,2);Oval(0,y,size*.69,size*.69,48,true);
        int flame=Strokes.Count;
        Path(false,false,P(142,194),P(145,187),P(132,184),P(117,180),P(104,173),P(116,172),P(113,162),P(108,154),P(107,146),P(115,154),P(123,156),P(124,145),P(119,134),P(116,125),P(124,137),P(132,145),P(139,144),P(140,137),P(137,128),P(133,121),P(131,115),P(134,111),P(139,111),P(142,121),P(142,133),P(146,144),P(151,151),P(157,152),P(161,140),P(161,132),P(166,123),P(172,116),P(178,113),P(182,114),P(182,119),P(176,126),P(171,134),P(168,143),P(173,152),P(177,159),P(182,157),P(188,150),P(185,157),P(180,167),P(174,177),P(166,184),P(151,193));
        Path(false,true,P(123,174),P(127,171),P(122,164),P(129,159),P(134,152),P(143,150),P(151,155),P(156,158),P(163,156),P(168,161),P(174,166),P(170,172),P(166,178),P(153,183),P(147,188),P(143,182),P(134,180),P(123,174));
        // Colours only the two open paths added after the flame index.
        ColorFrom(flame,30);
    }
    void JoinedSofa(double y,double mainLength,double returnLength,double depth,bool right,bool left) {
        // o and i are the outer and inner edges of the main run. r is where the returns end, and b
        // is the inner x of each return.
        double a=mainLength/2,b=a-depth,o=y+depth/2,i=y-depth/2,r=o-returnLength;
        var pts=new List<Point2d>{new(-a,o),new(a,o)};
        // Each return adds a corner going down to r and back up at b. A missing return just closes
        // the main run at its end, so the whole sofa stays one closed outline.
        if(right)pts.AddRange(new[]{new Point2d(a,r),new Point2d(b,r),new Point2d(b,i)});else pts.Add(new(a,i));
        if(left)pts.AddRange(new[]{new Point2d(-b,i),new Point2d(-b,r),new Point2d(-a,r)});else pts.Add(new(-a,i));
        Path(true,false,pts.ToArray());
        // The seat run stops at a return, or 0.10 m from a plain end. If the two returns overlap,
        // no seat cushions are drawn.
        double x1=-a+(left?depth:.1),x2=a-(right?depth:.1);
        if(x2>x1) { int cushions=Math.Max(1,(int)Math.Ceiling((x2-x1)/.84));double c=(x2-x1)/cushions;Segment(x1,o-.14,x2,o-.14,true);
            for(int cushion=0;cushion<cushions;cushion++){Rounded(x1+(cushion+.5)*c,y-.07,c*.9,depth*.65,.055,true);}
        }
        // Each present return gets a square corner cushion. It gets a long cushion only when the
        // return is longer than depth plus 0.16 m.
        foreach(int sign in new[]{-1,1}) if((sign==1&&right)||(sign==-1&&left)) { Rounded(sign*(a-depth/2),y,depth*.82,depth*.82,.08,true); if(returnLength>depth+.16)Rounded(sign*(a-depth/2),(r+i)/2,depth*.77,returnLength-depth-.08,.045,true); }
    }
    void Steps(double x,double y,double width,int count) {
        // Each step is 0.20 m deep, but the whole flight is capped at 0.90 m. Three steps span
        // 0.60 m, while five or six are squeezed into 0.90 m.
        if(count==0)return;double total=Math.Min(.90,.20*count),far=y+total;
        Segment(x-width/2,y,x-width/2,far);Segment(x+width/2,y,x+width/2,far);
        for(int i=1;i<=count;i++){double edge=y+total*i/count;Segment(x-width/2,edge,x+width/2,edge,true);}
    }
    void Lounger(FurnitureOptions o,double w,double h) {
        for(int i=0;i<o.Count;i++) {
            // Loungers are stacked along y, h apart plus a 0.24 m gap, and centred about the
            // origin.
            double y=(i-(o.Count-1)/2.0)*(h+.24);Rounded(0,y,w,h,.11);
            Rounded(-w*.24,y,w*.42,h*.81,.09,true);Rounded(w*.225,y,w*.46,h*.81,.09,true);Rounded(-w*.34,y,w*.18,h*.58,.085);
            Segment(-w*.022,y-h*.39,-w*.022,y+h*.39);
            // Style 1 adds ten evenly spaced slat lines across 88% of the length.
            if(o.Style==1)for(int j=1;j<=10;j++){double x=w*(j/11.0-.5)*.88;Segment(x,y-h*.37,x,y+h*.37,true);}
        }
    }
    void Shade(double w,double h,int style) {
        int points=style==2?8:48;
        if(style==1)Box(0,0,w,h);else Oval(0,0,w,h,points);
        // On the square canopy, each rib runs to sign(cos), sign(sin), so the ribs reach the
        // corners and edge midpoints. Rounding first stops the tiny nonzero cos(π/2) from becoming
        // 1.
        for(int i=0;i<8;i++){double angle=i*Math.PI/4;double x=w/2*(style==1?Math.Sign(Math.Round(Math.Cos(angle),9)):Math.Cos(angle)),y=h/2*(style==1?Math.Sign(Math.Round(Math.Sin(angle),9)):Math.Sin(angle));Segment(x,y,0,0,true);}
        Oval(0,0,.12,.12,16);
    }
    void Play(double w,double h,int style) {
        // Styles 0, 1 and 2 each return early. Any other style falls through to the last line.
        if(style==0){foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1})Box(sx*(w/2-.09),sy*(h/2-.09),.18,.18);Segment(-w*.43,0,w*.43,0);Segment(-w*.44,h*.4,-w*.44,-h*.4);Segment(w*.44,h*.4,w*.44,-h*.4);foreach(int s in new[]{-1,1}){double x=w*.22*s;Rounded(x,0,w*.18,h*.21,.045);Box(x,0,w*.12,h*.13,true);}return;}
        if(style==1){Box(-w*.33,0,w*.34,h);Box(-w*.33,0,w*.27,h*.81,true);Rounded(w*.11,0,w*.78,h*.40,.08);Rounded(w*.11,0,w*.71,h*.31,.065,true);
        for(int i=0;i<5;i++)Segment(-w*.44,-h*.35+i*h*.15,-w*.22,-h*.35+i*h*.15,true);return;}
        if(style==2){Rounded(0,0,w,h*.28,.09);Oval(0,0,w*.17,h,20,true);foreach(int s in new[]{-1,1}){Rounded(s*w*.38,0,w*.18,h*.62,.1);Oval(s*w*.29,0,.12,.12,12);}return;}
        Box(0,0,w,h);Box(0,0,w*.83,h*.83,true);Segment(-w/2,-h/2,0,0,true);Segment(w/2,h/2,0,0,true);Segment(-w/2,h/2,0,0,true);Segment(w/2,-h/2,0,0,true);Rounded(0,-h*.4,w*.31,h*.13,.04);
    }
    void Kitchen(double w,double h,int style) {
        // The back counter is 0.67 m deep along the top edge, and bay is its centre line. For the
        // straight style, Build sets h=0.67, so bay is 0.
        double bay=h/2-.335;Box(0,bay,w,.67);Box(0,bay,w-.08,.59,true);double cabinet=w/3;
        // The counter is split into three equal cabinets. The first and third get their own
        // insets, and the middle one gets a panel with four round marks.
        foreach(int s in new[]{-1,1})Segment(s*cabinet/2,bay-.335,s*cabinet/2,bay+.335);
        Rounded(-cabinet,bay,cabinet*.77,.4824,.065);Rounded(-cabinet,bay,cabinet*.62,.3752,.05,true);
        Oval(-cabinet,bay,.068,.068,12,true);Box(0,bay,cabinet*.76,.5025);foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1})Oval(sx*cabinet*.18,bay+sy*.67*.17,.13,.13,20,true);
        Box(cabinet,bay,cabinet*.75,.4824,true);
        // Style 0 stops after the back counter. Other styles add a leg 0.67 m deep along the −x
        // edge, reaching down from the back counter.
        if(style==0)return;Box(-w/2+.335,-.335,.67,h-.67);Box(-w/2+.335,-.335,.59,h-.67-.08,true);
        // Style 2 adds the +x leg, a 0.36 m bar between the legs along the bottom edge, and two
        // stools outside it.
        if(style==2){Box(w/2-.335,-.335,.67,h-.67);Box(w/2-.335,-.335,.59,h-.67-.08,true);Box(0,-h/2+.18,w-1.34,.36);Chair(-w*.18,-h/2-.29,.41,.45);Chair(w*.18,-h/2-.29,.41,.45);}
    }
    internal static OfficeFurniturePlan Build(FurnitureOptions o) {
        var template=o.Template;double w=o.Length,h=o.Width;
        // The NaN checks are needed because every comparison with NaN is false, so NaN would slip
        // past the range tests.
        if(w<.35||h<.35||w>40||h>40||double.IsNaN(w)||double.IsNaN(h))throw new ArgumentException("أدخل طولًا وعرضًا بين 0.35 و40 متر.");
        if(o.Style<0||o.Style>=template.Styles.Length)throw new ArgumentException("اختر شكل الفرش.");
        if(template.Key=="pergola"&&(w<1.2||h<1.2))throw new ArgumentException("الحد الأدنى لكل ضلع في البرجولة 1.2 م.");
        // The square pergola style, the circular pergola style and the round shade all ignore the
        // entered width and use the length for both sides.
        if(template.Key=="pergola"&&(o.Style==1||o.Style==3))h=w;
        if(template.Key=="shade"&&o.Style==0)h=w;
        // A round table allows one chair per 0.55 m of half its perimeter estimate π(w+h)/2. A
        // straight table allows two long sides of (int)(w/0.55) chairs plus two end chairs.
        if(template.Key=="dining"&&(o.Count<1||o.Count>16||(o.Style==1?o.Count*.55>Math.PI*(w+h)/2:o.Count>2*(int)(w/.55)+2)))throw new ArgumentException("قلّل عدد الكراسي أو زوّد مقاس الطاولة.");
        if(template.Key=="pool"&&(o.Count<1||o.Count>6))throw new ArgumentException("اختَر من 1 إلى 6 شازلونجات.");
        if(template.Key=="kitchen"&&(w<1.8||(o.Style>0&&h<1.65)))throw new ArgumentException("المطبخ يحتاج طول 1.8 م على الأقل وعرض 1.65 م للشكل L أو U.");
        if(template.Key=="kitchen"&&o.Style==0)h=0.67;
        if(template.Seating) {
            if(template.Key=="sunken"&&(o.Steps<1||o.Steps>6))throw new ArgumentException("اختر من 1 إلى 6 درجات نزول.");
            if(w<3||h<3)throw new ArgumentException("المقاس الأدنى للجلسة 3 × 3 م.");
            if(!o.Sides.Any(s=>s))throw new ArgumentException("اختر جهة واحدة على الأقل للجلوس.");
            // The sofa and return lengths must leave 1.35 m of the side free. The rectangular
            // sunken style is exempt because it uses built-in seats.
            if(!(template.Key=="sunken"&&o.Style==0) && (o.SofaLength<.6||o.SofaLength>w-1.35 || o.ReturnLength<.6||o.ReturnLength>h-1.35))throw new ArgumentException("عدّل أطوال الكنب لتترك مساحة عند الأركان.");
            if(o.ExtraChairs<0||o.ExtraChairs>(template.Key=="sunken"?2:4))throw new ArgumentException(template.Key=="sunken"?"الجلسة الغاطسة تقبل حتى كرسيين إضافيين بجوار المدخل.":"اختر من صفر إلى أربعة كراسٍ إضافية.");
            if(template.Key=="lounge"&&o.Sides[2]&&o.ExtraChairs>0)throw new ArgumentException("اترك الجهة السفلية متاحة للكراسي الإضافية.");
            // A joined sofa with any return needs a return of at least 0.8 m. The main run must be
            // at least 1.05 m with one return and 1.85 m with two, so the parts meet at the
            // corners.
            if(template.Key=="lounge"&&o.Style==1&&o.Sides[0] && ((o.Sides[1]||o.Sides[3]) && (o.ReturnLength<.8||o.SofaLength<(o.Sides[1]&&o.Sides[3]?1.85:1.05))))throw new ArgumentException("زوّد طول الكنبة أو الذراع حتى تتصل الأجزاء عند الركن.");
        }
        // Uses the invariant culture and up to three decimals, so 2.5 prints as "2.5" in any
        // locale.
        string S(double n)=>n.ToString("0.###",CultureInfo.InvariantCulture);
        var plan=new OfficeFurniturePlan{LayoutLength=w,LayoutWidth=h};
        switch(template.Key){
            case "dining":plan.Dining(o,w,h);break;case "pergola":plan.Pergola(w,h,o.Style);break;
            case "lounge":case "sunken":plan.Lounge(o,w,h);break;case "pool":plan.Lounger(o,w,h);break;
            case "shade":plan.Shade(w,h,o.Style);break;case "play":plan.Play(w,h,o.Style);break;
            case "kitchen":plan.Kitchen(w,h,o.Style);break;case "chair":plan.Chair(0,0,w,h,0,o.Style==1);break;
            case "fire":plan.Fire(0,0,w,h,o.Style==1);break;default:throw new ArgumentException("نوع فرش غير متاح.");
        }
        // The name joins the template name and the chosen style name. The size uses the possibly
        // adjusted h.
        plan.Name=template.Name+" — "+template.Styles[o.Style];plan.Size=S(w)+" × "+S(h)+" m";
        plan.Description=plan.Name+" — "+plan.Size+(template.Chairs?" — العدد "+o.Count:"")+
            (template.Middle&&o.Center!=0?(o.Center==1?" — موقد نار":" — طاولة وسط"):"")+
            (template.Key=="sunken"?" — درجات النزول "+o.Steps:"")+
            (template.Seating&&o.ExtraChairs>0?" — كراسي مستقلة "+o.ExtraChairs:"");
        // The rectangular sunken style also records its effective stair width, including the
        // default from SunkenEntry, plus the finish and the gravel width when set.
        if(template.Key=="sunken"&&o.Style==0) { plan.Description+=" — سلّم "+S(SunkenEntry(w,o.EntryWidth))+" م"; if(o.FloorFinish>0)plan.Description+=" — "+Finishes[o.FloorFinish]; if(o.Gravel)plan.Description+=" — جرافل "+S(o.GravelWidth)+" م خارج المقاس"; }
        // Only the angle is stored, in radians. The strokes themselves stay unrotated.
        plan.Rotation=(o.Rotation%360)*Math.PI/180;
        // The id depends only on the template key, the open/closed flag of each stroke and its
        // round-trip coordinates. The same geometry gives the same id, so CreateBlock can reuse an
        // existing block.
        using(var sha=SHA256.Create()){string c=string.Join("|",plan.Strokes.Select(s=>(s.Closed?"C":"O")+string.Join(";",s.Points.Select(p=>p.X.ToString("R",CultureInfo.InvariantCulture)+","+p.Y.ToString("R",CultureInfo.InvariantCulture)))));plan.CatalogId="FURN-1-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(template.Key+"|"+c))).Replace("-","")[..24];}
        return plan;
    }
    internal string CreateBlock(Database db,string id) {
        string name="MOT_OUTDOOR_"+id;
        using var tr=db.TransactionManager.StartTransaction();
        var blocks=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
        // If a block with this name already exists, it is returned as is and nothing is redrawn.
        // The transaction is disposed without a commit.
        if(blocks.Has(name))return name;
        blocks.UpgradeOpen();var record=new BlockTableRecord{Name=name,Origin=Point3d.Origin};blocks.Add(record);tr.AddNewlyCreatedDBObject(record,true);
        foreach(var part in Strokes) {
            // Every stroke is placed on layer 0, with the colour index taken from the stroke.
            var line=new Polyline(part.Points.Length);line.SetDatabaseDefaults(db);line.Layer="0";line.ColorIndex=part.ColorIndex;
            // The vertices have zero bulge and zero width, so every arc in the plan remains the
            // sampled straight segments.
            for(int i=0;i<part.Points.Length;i++)line.AddVertexAt(i,part.Points[i],0,0,0);line.Closed=part.Closed;
            record.AppendEntity(line);tr.AddNewlyCreatedDBObject(line,true);
        }
        tr.Commit();return name;
    }
}
}
