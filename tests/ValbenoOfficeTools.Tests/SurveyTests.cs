/*
 * Previews one numbered survey point, keeps the batch write behind the licence, builds the CSV
 * export text, and refuses points that are too close together or numbers that overflow.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Valbeno.OfficeTools;
using Xunit;

public class SurveyTests
{
    [Fact]
    public void PreviewDrawsTheNumberedPointWhileTheBatchStaysBehindTheLicence()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 1 1").Database;
        var options = new SurveyOptions { StartNumber = 100, Prefix = "P", TextHeight = 2.5 };
        using (var tr = db.TransactionManager.StartTransaction())
        {
            SurveyCad.PreviewPoint(db, tr, new Point3d(10, 20, 0), options, 2);
            tr.Commit();
        }
        var label = PlantCadStoreTests.Model(db).OfType<DBText>().Single();
        // 100 plus index 2 gives P102; the label sits 0.875 off in X and Y, which is 0.35 times
        // TextHeight 2.5.
        Assert.Equal(("P102", "V-ANNO-TEXT", new Point3d(10.875, 20.875, 0)), (label.TextString, label.Layer, label.Position));
        Assert.Equal("V-TOPO-SPOT", PlantCadStoreTests.Model(db).OfType<DBPoint>().Single().Layer);
        // Writing the batch is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SurveyCad.WriteBatch(db, new[] { Point3d.Origin }, options, Point3d.Origin));
        var batch = new SurveyBatch { Options = new SurveyOptions { Decimals = 2 } };
        batch.Rows.Add(new SurveyRow { Name = "A,1", Position = new Point3d(0.125, -0.001, 3) });
        // A name containing a comma is quoted, and -0.001 at 2 decimals is written as 0.00 with no
        // sign.
        Assert.Equal("POINT NO,X,Y,Z\n\"A,1\",0.12,0.00,3.00\n", SurveyExport.BuildText(batch, true).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void PointsCloserThanTheToleranceAreRefusedByPosition()
    {
        var error = Assert.Throws<ArgumentException>(() => SurveyCad.ValidatePoints(new[] { Point3d.Origin, new Point3d(1, 0, 0), new Point3d(1, 0, 1e-10) }, new SurveyOptions()));
        // The points are numbered from 1, so the third point, 1e-10 above the second, is reported
        // as "2 و3".
        Assert.Contains("2 و3", error.Message);
        // Numbering up from int.MaxValue overflows at the second point.
        Assert.Throws<OverflowException>(() => SurveyCad.ValidatePoints(new[] { Point3d.Origin, new Point3d(1, 0, 0) }, new SurveyOptions { StartNumber = int.MaxValue }));
    }
}
