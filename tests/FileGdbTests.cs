/*
 * Tests the file geodatabase wrapper against a new geodatabase built for each test. xUnit creates
 * a fresh instance of the class for every test, so the constructor rebuilds the three-row cities
 * table and Dispose deletes it again, and no test sees another test's edits. Rows are written
 * through the Esri API, with the wrapper filling in their column values, and every check then
 * reads back only through the wrapper. The tests cover the schema, geometry types, extents,
 * queries, updates, column changes, deletes, SQL and shape-buffer conversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Esri.FileGDB;
using ThinkGeo.MapSuite.Core;
using Xunit;
using Wrapper = FileGdbApiWrapper.FileGdbApiWrapper;

public class FileGdbTests : IDisposable
{
    private static readonly string[] Columns = { "NAME", "POP" };
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder and
    /// test files never collide.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "FileGdbTests_" + Guid.NewGuid().ToString("N"));
    private readonly string gdbPath;
    private readonly Wrapper cities;

    // A geodatabase with the point table cities: 1 Oslo (10, 60), 2 Rome (12, 42), 3 Lima (-77, -12).
    public FileGdbTests()
    {
        Directory.CreateDirectory(folder);
        gdbPath = Path.Combine(folder, "test.gdb");
        Wrapper.CreateFileGeoDatabase(gdbPath);
        Wrapper.CreateTable(gdbPath, "cities", WellKnownType.Point, new[] { new FeatureSourceColumn("NAME", "String", 20), new FeatureSourceColumn("POP", "Integer", 4) });
        // The wrapper is created before any row exists, and the insert loop below already uses it
        // to fill in each row's columns.
        cities = new Wrapper(gdbPath, "cities", "OBJECTID");
        var geodatabase = Geodatabase.Open(gdbPath);
        var table = geodatabase.OpenTable("cities");
        foreach (var (name, pop, x, y) in new[] { ("Oslo", 700000, 10.0, 60.0), ("Rome", 2800000, 12.0, 42.0), ("Lima", 9700000, -77.0, -12.0) })
        {
            var row = table.CreateRowObject();
            row.SetGeometry(ShapeBuffer.Create(GeometryType.Point, new[] { new Point(x, y) }));
            // POP goes in as text and is converted to the Integer field by the wrapper, so the
            // dictionary carries only strings.
            cities.InsertColumnValues(new Dictionary<string, string> { { "NAME", name }, { "POP", pop.ToString() } }, row);
            table.Insert(row);
        }
        // Only the handle opened here is closed; the tests then work through the wrapper's own
        // access.
        geodatabase.Close();
    }

    public void Dispose()
    {
        // Runs before the recursive delete of the folder that holds the geodatabase.
        Wrapper.DisposeGeodatabase(gdbPath);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Gives features as "Id:NAME" joined by commas in the wrapper's order, e.g. "1:Oslo,2:Rome";
    /// the dictionary indexer throws if NAME was not read.
    /// </summary>
    private static string Names(IEnumerable<Feature> features)
    {
        return string.Join(",", features.Select(f => f.Id + ":" + f.ColumnValues["NAME"]));
    }

    [Fact]
    public void CreatesTablesWithColumnsAndCountsRows()
    {
        // Table names come back in path form, with a leading backslash.
        Assert.Equal(new[] { "\\cities" }, Wrapper.GetTableNames(gdbPath));
        Assert.Equal(new[] { "OBJECTID", "SHAPE", "NAME", "POP" }, Wrapper.GetFieldNames(gdbPath, "cities"));
        // ElementAt(2) is the third column, NAME, after OBJECTID and SHAPE.
        Assert.Equal("NAME String 20", cities.GetColumns().Select(c => c.ColumnName + " " + c.TypeName + " " + c.MaxLength).ElementAt(2));
        Assert.Equal(FieldType.Integer, cities.GetFieldType("POP"));
        Assert.Equal(3, cities.GetCount());
    }

    [Fact]
    public void ReportsWellKnownTypesAndProjection()
    {
        // roads has no rows, so the Line answer for it can only come from the table's definition
        // and not from any feature.
        Wrapper.CreateTable(gdbPath, "roads", WellKnownType.Line, new FeatureSourceColumn[0]);

        Assert.Equal(WellKnownType.Point, cities.GetWellKnownType());
        Assert.Equal(WellKnownType.Line, new Wrapper(gdbPath, "roads").GetWellKnownType());
        Assert.Equal(WellKnownType.Point, cities.GetFirstFeaturesWellKnownType());
        // The table is geographic, so the converter writes longlat followed by the ellipsoid's
        // semi-major axis.
        Assert.StartsWith("+proj=longlat +a=6378137", cities.GetInternalProj4ProjectionParametersString());
    }

    [Fact]
    public void GivesBoundingBoxOfTableAndOfOneFeature()
    {
        var box = cities.GetBoundingBox();
        var rome = cities.GetBoundingBoxById("2");

        // The corners come from the extreme cities: min x -77 and min y -12 from Lima, max x 12
        // from Rome, max y 60 from Oslo.
        Assert.Equal((-77.0, -12.0, 12.0, 60.0), (box.LowerLeftPoint.X, box.LowerLeftPoint.Y, box.UpperRightPoint.X, box.UpperRightPoint.Y));
        // A single point gives a box with both corners on the point.
        Assert.Equal((12.0, 42.0, 12.0, 42.0), (rome.LowerLeftPoint.X, rome.LowerLeftPoint.Y, rome.UpperRightPoint.X, rome.UpperRightPoint.Y));
    }

    [Fact]
    public void FindsFeaturesByBoxColumnValueAndIds()
    {
        Assert.Equal("1:Oslo,2:Rome,3:Lima", Names(cities.GetAllFeatures(Columns)));
        // The arguments are upper-left (0, 61) and lower-right (20, 40), so x runs 0..20 and y
        // 40..61. Oslo (10, 60) and Rome (12, 42) fall inside, Lima does not.
        Assert.Equal("1:Oslo,2:Rome", Names(cities.GetFeaturesInsideBoundingBox(new RectangleShape(0, 61, 20, 40), Columns)));
        // The value carries its own single quotes, as a text literal.
        Assert.Equal("2:Rome", Names(cities.GetFeaturesByColumnValue("NAME", "'Rome'", Columns)));
        Assert.Equal("1:Oslo,3:Lima", Names(cities.GetFeaturesByIds(new[] { "1", "3" }, Columns)));
        Assert.Equal("9700000", cities.GetFeaturesByIds(new[] { "3" }, Columns)[0].ColumnValues["POP"]);
    }

    [Fact]
    public void UpdatesFeatureValues()
    {
        var oslo = cities.GetFeaturesByIds(new[] { "1" }, Columns)[0];
        oslo.ColumnValues["POP"] = "710000";

        // Only POP was changed; the check on row 2 confirms that other rows keep their values.
        cities.UpdateFeature("1", oslo);

        Assert.Equal("710000", cities.GetFeaturesByIds(new[] { "1" }, Columns)[0].ColumnValues["POP"]);
        Assert.Equal("Rome", cities.GetFeaturesByIds(new[] { "2" }, Columns)[0].ColumnValues["NAME"]);
    }

    [Fact]
    public void AddsEditsAndDeletesColumnsKeepingRows()
    {
        cities.AddColumnName(new FeatureSourceColumn("COUNTRY", "String", 20));
        cities.EditColumnName("COUNTRY", new FeatureSourceColumn("LAND", "String", 20));
        // Read between the rename and the delete, so LAND should show up after the existing
        // columns.
        var afterEdit = Wrapper.GetFieldNames(gdbPath, "cities");
        cities.DeleteColumnName("LAND");

        Assert.Equal(new[] { "OBJECTID", "SHAPE", "NAME", "POP", "LAND" }, afterEdit);
        Assert.Equal(new[] { "OBJECTID", "SHAPE", "NAME", "POP" }, Wrapper.GetFieldNames(gdbPath, "cities"));
        Assert.Equal("1:Oslo,2:Rome,3:Lima", Names(cities.GetAllFeatures(Columns)));
        // No geodatabase named temp_ plus the file name may be left beside the original.
        Assert.False(Directory.Exists(Path.Combine(folder, "temp_test.gdb")));
        Assert.ThrowsAny<Exception>(() => cities.EditColumnName("NOSUCH", new FeatureSourceColumn("OTHER", "String", 20)));
    }

    [Fact]
    public void DeleteBufferCountsDeletedRowsAndFailedIds()
    {
        var result = new TransactionResult();

        // Both calls share one result, so the counts add up: ids 2 and 3 succeed, and "x" fails
        // and is keyed under its own id.
        cities.ProcessDeleteBuffer(new Collection<string> { "2", "3" }, result);
        cities.ProcessDeleteBuffer(new Collection<string> { "x" }, result);

        Assert.Equal((2, 1), (result.TotalSuccessCount, result.TotalFailureCount));
        Assert.Contains("x", result.FailureReasons.Keys);
        Assert.Equal("1:Oslo", Names(cities.GetAllFeatures(Columns)));
    }

    [Fact]
    public void ExecutesSqlStatements()
    {
        // The test expects 0 here, yet the query below sees Rome's POP already set to 1.
        Assert.Equal(0, cities.ExecuteNonQuery("UPDATE cities SET POP = 1 WHERE OBJECTID = 2"));
        var table = cities.ExecuteQuery("SELECT * FROM cities WHERE POP < 1000000");
        var count = cities.ExecuteScalar("SELECT COUNT(*) FROM cities WHERE POP < 1000000");

        // Each row flattens to OBJECTID, the shape as "Point", NAME and POP, all as strings. Only
        // Oslo (700000) and Rome (now 1) are under one million.
        Assert.Equal(new object[] { "1", "Point", "Oslo", "700000", "2", "Point", "Rome", "1" }, table.Rows.Cast<System.Data.DataRow>().SelectMany(r => r.ItemArray));
        Assert.Equal("2", count);
    }

    [Fact]
    public void ConvertsVerticesAndPoints()
    {
        var points = Wrapper.ConvertVerticesToPoints(new Collection<Vertex> { new Vertex(1, 2), new Vertex(3, 4) });
        var vertices = Wrapper.ConvertPointsToVertices(points.ToList());

        // Esri Point exposes lowercase x and y.
        Assert.Equal((3.0, 4.0), (points[1].x, points[1].y));
        Assert.Equal(new[] { new Vertex(1, 2), new Vertex(3, 4) }, Wrapper.ConvertPointsToVertices(points));
        // ConvertPointsToVertices is given both the array and a list, and both must give the same
        // vertices.
        Assert.Equal(Wrapper.ConvertPointsToVertices(points), vertices);
    }

    [Fact]
    public void ClosingReleasesTableAndGeodatabaseSoTheyReopen()
    {
        // The first count opens the table, so Close has something to release, and the second count
        // must reopen it.
        cities.GetCount();

        cities.Close();

        Assert.Equal(3, cities.GetCount());
    }

    /// <summary>
    /// Each case gives a shape type, its parts, the expected type and the box as minX, minY, maxX,
    /// maxY. For the multipoint (3, 4), (-1, 9) that is -1, 4, 3, 9. A polyline with one part is a
    /// Line, with two parts a Multiline. The polygon's inner ring leaves one Polygon with the outer
    /// ring's box.
    /// </summary>
    public static readonly TheoryData<GeometryType, Point[][], WellKnownType, double[]> Shapes = new TheoryData<GeometryType, Point[][], WellKnownType, double[]>
    {
        { GeometryType.Point, new[] { new[] { new Point(3, 4) } }, WellKnownType.Point, new[] { 3.0, 4, 3, 4 } },
        { GeometryType.Multipoint, new[] { new[] { new Point(3, 4), new Point(-1, 9) } }, WellKnownType.Multipoint, new[] { -1.0, 4, 3, 9 } },
        { GeometryType.Polyline, new[] { new[] { new Point(0, 0), new Point(2, 5), new Point(4, 1) } }, WellKnownType.Line, new[] { 0.0, 0, 4, 5 } },
        { GeometryType.Polyline, new[] { new[] { new Point(0, 0), new Point(1, 1) }, new[] { new Point(5, 5), new Point(6, 8), new Point(7, 6) } }, WellKnownType.Multiline, new[] { 0.0, 0, 7, 8 } },
        { GeometryType.Polygon, new[] { new[] { new Point(0, 0), new Point(0, 4), new Point(4, 4), new Point(0, 0) }, new[] { new Point(1, 1), new Point(1, 3), new Point(3, 3), new Point(1, 1) } }, WellKnownType.Polygon, new[] { 0.0, 0, 4, 4 } },
    };

    [Theory]
    [MemberData(nameof(Shapes))]
    public void ConvertsShapeBuffersToFeatures(GeometryType type, Point[][] parts, WellKnownType expectedType, double[] expectedBox)
    {
        // The cities wrapper only serves as the converter; the shape buffer is not part of its
        // table.
        var feature = cities.ConvertShapeBufferToFeature(ShapeBuffer.Create(type, parts));
        var box = feature.GetBoundingBox();

        Assert.Equal(expectedType, feature.GetWellKnownType());
        Assert.Equal(expectedBox, new[] { box.LowerLeftPoint.X, box.LowerLeftPoint.Y, box.UpperRightPoint.X, box.UpperRightPoint.Y });
    }

    [Fact]
    public void CreateTableRefusesUnknownColumnType()
    {
        // "Money" is not a known column type.
        Assert.Throws<ArgumentException>(() => Wrapper.CreateTable(gdbPath, "shops", WellKnownType.Point, new[] { new FeatureSourceColumn("PRICE", "Money", 8) }));
    }
}
