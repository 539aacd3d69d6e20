/*
 * Tests the sprinkler layout geometry: heads on a square lawn, their coverage, how exclusions thin
 * them, and the start angles of heads along a path or around a circle.
 */
using Valbeno.OfficeTools;
using Xunit;

public class IrrigationTests
{
    /// <summary>
    /// The corners run counterclockwise from (x0, y0).
    /// </summary>
    static List<LayoutPoint> Square(double x0, double y0, double x1, double y1) => new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    [Fact]
    public void ABoundaryGetsCornerEdgeAndGridHeadsThatCoverItAndExclusionsThinThem()
    {
        var lawn = Square(0, 0, 10, 10);
        var heads = IrrigationLayoutGeometry.Boundary(lawn, 5, false, 0);
        // On a 10 by 10 lawn at spacing 5, this is eight 90 and 180 degree heads in turn, followed
        // by one 360 degree head.
        Assert.Equal(new[] { 90.0, 180, 90, 180, 90, 180, 90, 180, 360 }, heads.Select(h => h.Arc));
        Assert.Equal(100, IrrigationLayoutGeometry.Coverage(lawn, heads, h => 5, new List<LayoutExclusion>()).Percent);
        var pond = Square(4, 4, 6, 6);
        // The corner heads are about 5.66 from the pond, beyond the radius of 5, while the edge
        // heads are 4 from it. With NoSpray set, only 4 heads are kept.
        Assert.Equal(4, IrrigationLayoutGeometry.Restrict(heads, new[] { new LayoutExclusion { Polygon = pond, NoSpray = true } }, h => 5).Count);
        // Without NoSpray the count drops from 9 to 8, and the centre head at (5,5) is the one
        // standing inside the pond.
        Assert.Equal(8, IrrigationLayoutGeometry.Restrict(heads, new[] { new LayoutExclusion { Polygon = pond } }, h => 5).Count);
        // This outline dents inward at (2,1), and ValidateExclusion refuses it.
        var notch = new List<LayoutPoint> { new(0, 0), new(4, 0), new(2, 1), new(4, 4), new(0, 4) };
        Assert.Throws<ArgumentException>(() => IrrigationLayoutGeometry.ValidateExclusion(notch));
    }

    [Fact]
    public void PathAndCircleHeadsAimTheirArcsToTheChosenSide()
    {
        var left = IrrigationLayoutGeometry.Along(new[] { new LayoutPoint(0, 0), new LayoutPoint(10, 0) }, false, 5, 180, false, 1);
        // Heads fall every 5 along the 10-long line and sit 1 off it in +Y.
        Assert.Equal(new[] { (0.0, 1.0), (5, 1), (10, 1) }, left.Select(h => (h.Point.X, h.Point.Y)));
        Assert.All(left, h => Assert.Equal(0, h.Start, 9));
        // Turning the side flag moves the start angle from 0 to π radians.
        Assert.Equal(Math.PI, IrrigationLayoutGeometry.Along(new[] { new LayoutPoint(0, 0), new LayoutPoint(10, 0) }, false, 5, 180, true, 0)[0].Start, 9);
        Assert.Equal(3 * Math.PI / 4, IrrigationLayoutGeometry.Circular(new LayoutPoint(0, 0), 4, 2, 90)[0].Start, 9);
    }
}
