/*
 * Drives the FileGdbApiWrapper calls in turn on a throwaway geodatabase. It creates a point table
 * and a line table and fills them through the API's Row objects plus the wrapper's
 * InsertColumnValues. It then reads the data back by id, box and column value, edits a feature and
 * the schema, deletes by id, runs SQL and converts points. Finally it closes everything and
 * removes the folder. The raw Geodatabase handle is open only around the inserts; the two wrapper
 * instances serve all later reads and edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using Esri.FileGDB;
using ThinkGeo.MapSuite.Core;
using Wrapper = FileGdbApiWrapper.FileGdbApiWrapper;

// Runs each FileGdbApiWrapper job on a fresh geodatabase in a new temporary folder.
string folder = Path.Combine(Path.GetTempPath(), "FileGdbExample_" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
// Only the parent folder is made here; world.gdb itself is left for CreateFileGeoDatabase to
// create.
string gdbPath = Path.Combine(folder, "world.gdb");

Wrapper.CreateFileGeoDatabase(gdbPath);
Wrapper.CreateTable(gdbPath, "cities", WellKnownType.Point, new[] { new FeatureSourceColumn("NAME", "String", 50), new FeatureSourceColumn("POP", "Integer", 4) });
Wrapper.CreateTable(gdbPath, "roads", WellKnownType.Line, new[] { new FeatureSourceColumn("NAME", "String", 50), new FeatureSourceColumn("BUILT", "Date", 8) });
// Both wrappers name OBJECTID as the id column. Only cities is opened explicitly, while roads is
// queried without Open but is still closed at the end.
var cities = new Wrapper(gdbPath, "cities", "OBJECTID");
var roads = new Wrapper(gdbPath, "roads", "OBJECTID");
cities.Open();

// Write rows with shapes through the geodatabase API and the wrapper's InsertColumnValues.
var geodatabase = Geodatabase.Open(gdbPath);
var cityTable = geodatabase.OpenTable("cities");
// Each tuple is name, population, then x as longitude and y as latitude.
foreach (var (name, pop, x, y) in new[] { ("Oslo", 700000, 10.75, 59.91), ("Rome", 2800000, 12.5, 41.9), ("Lima", 9700000, -77.04, -12.05) })
{
    var row = cityTable.CreateRowObject();
    row.SetGeometry(ShapeBuffer.Create(GeometryType.Point, new[] { new Point(x, y) }));
    // Values go in as strings keyed by column name and must be in the row before Insert writes it.
    // With the stub geodatabase, Insert leaves the OID to SQLite, so Oslo, Rome and Lima get ids
    // 1, 2 and 3, which the id lookups below rely on.
    cities.InsertColumnValues(new Dictionary<string, string> { { "NAME", name }, { "POP", pop.ToString() } }, row);
    cityTable.Insert(row);
}
var roadTable = geodatabase.OpenTable("roads");
var road = roadTable.CreateRowObject();
// The three vertices form a single part, so the road is one polyline from 0,0 over 5,5 to 10,0.
road.SetGeometry(ShapeBuffer.Create(GeometryType.Polyline, Wrapper.ConvertVerticesToPoints(new Collection<Vertex> { new Vertex(0, 0), new Vertex(5, 5), new Vertex(10, 0) })));
roads.InsertColumnValues(new Dictionary<string, string> { { "NAME", "Coast road" }, { "BUILT", "1999-05-01" } }, road);
roadTable.Insert(road);
geodatabase.Close();

Console.WriteLine("Tables: " + string.Join(", ", Wrapper.GetTableNames(gdbPath)));
Console.WriteLine("Fields of cities: " + string.Join(", ", Wrapper.GetFieldNames(gdbPath, "cities")));
Console.WriteLine("Columns: " + string.Join(", ", cities.GetColumns().Select(c => c.ColumnName + " " + c.TypeName + "(" + c.MaxLength + ")")));
Console.WriteLine("Type of POP: " + cities.GetFieldType("POP") + ", count: " + cities.GetCount());
Console.WriteLine("Well-known type: cities " + cities.GetWellKnownType() + ", roads " + roads.GetWellKnownType() + "; first road feature " + roads.GetFirstFeaturesWellKnownType());
Console.WriteLine("Projection: " + cities.GetInternalProj4ProjectionParametersString());
// For the three cities this spans x -77.04 to 12.5 and y -12.05 to 59.91.
Print("Bounding box", cities.GetBoundingBox());

string[] columns = { "NAME", "POP" };
Print("All features", cities.GetAllFeatures(columns));
// RectangleShape takes minX, maxY, maxX, minY, so the box is x 0 to 20 and y 40 to 60. Oslo
// (10.75, 59.91) and Rome (12.5, 41.9) fall inside; Lima does not.
Print("Inside 0,40 .. 20,60", cities.GetFeaturesInsideBoundingBox(new RectangleShape(0, 60, 20, 40), columns));
// The value carries its own single quotes, as a text literal in the filter.
Print("NAME = 'Rome'", cities.GetFeaturesByColumnValue("NAME", "'Rome'", columns));
Print("Ids 1 and 3", cities.GetFeaturesByIds(new[] { "1", "3" }, columns));
// From the road's vertices this is 0,0 .. 10,5.
Print("Bounding box of road 1", roads.GetBoundingBoxById("1"));
Print("Roads", roads.GetAllFeatures(new[] { "NAME", "BUILT" }));

// Indexing [0] throws if id 1 is not found.
var oslo = cities.GetFeaturesByIds(new[] { "1" }, columns)[0];
oslo.ColumnValues["POP"] = "710000";
cities.UpdateFeature("1", oslo);
Print("After update", cities.GetFeaturesByIds(new[] { "1" }, columns));

cities.AddColumnName(new FeatureSourceColumn("COUNTRY", "String", 20));
cities.EditColumnName("COUNTRY", new FeatureSourceColumn("LAND", "String", 20));
// The count is printed to show the rows survive the schema changes.
Console.WriteLine("After add and edit: " + string.Join(", ", Wrapper.GetFieldNames(gdbPath, "cities")) + "; count " + cities.GetCount());
cities.DeleteColumnName("LAND");
Console.WriteLine("After delete: " + string.Join(", ", Wrapper.GetFieldNames(gdbPath, "cities")));

var result = new TransactionResult();
// One TransactionResult collects both calls, so the totals printed cover both ids; "x" is not a
// numeric id.
foreach (var id in new[] { "3", "x" })
    cities.ProcessDeleteBuffer(new Collection<string> { id }, result);
Console.WriteLine("Delete: " + result.TotalSuccessCount + " done, " + result.TotalFailureCount + " failed (" + string.Join("; ", result.FailureReasons.Select(r => r.Key + ": " + r.Value)) + ")");

Console.WriteLine("ExecuteNonQuery: " + cities.ExecuteNonQuery("UPDATE cities SET POP = 0 WHERE OBJECTID = 2"));
foreach (DataRow row in cities.ExecuteQuery("SELECT * FROM cities").Rows)
    Console.WriteLine("ExecuteQuery: " + string.Join(", ", row.ItemArray));
// If id 3 was deleted above and Rome's POP was set to 0, only Oslo at 710000 stays over 100000,
// giving 1.
Console.WriteLine("ExecuteScalar: " + cities.ExecuteScalar("SELECT COUNT(*) FROM cities WHERE POP > 100000"));

var points = new List<Point> { new Point(1, 2), new Point(3, 4) };
// The list and the array overloads receive the same two points.
Console.WriteLine("Vertices: " + string.Join(" ", Wrapper.ConvertPointsToVertices(points).Select(v => v.X + "," + v.Y)) + "; from array: " + Wrapper.ConvertPointsToVertices(points.ToArray()).Count);

cities.Close();
roads.Close();
Wrapper.DisposeGeodatabase(gdbPath);
// The folder is removed last, after the wrappers and the geodatabase have been closed and
// disposed, because files still held open can fail to delete.
Directory.Delete(folder, true);
Console.WriteLine("Closed and removed " + folder);

// Any result that is neither a RectangleShape nor a sequence of Feature makes the cast throw
// InvalidCastException.
static void Print(string title, object result)
{
    if (result is RectangleShape box)
        Console.WriteLine($"{title}: {box.LowerLeftPoint.X},{box.LowerLeftPoint.Y} .. {box.UpperRightPoint.X},{box.UpperRightPoint.Y}");
    else
        foreach (Feature feature in (IEnumerable<Feature>)result)
            Console.WriteLine($"{title}: id {feature.Id}, {feature.GetWellKnownType()}, " + string.Join(", ", feature.ColumnValues.Select(c => c.Key + "=" + c.Value)));
}
