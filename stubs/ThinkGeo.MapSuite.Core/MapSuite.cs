/*
 * Stand-in for the map engine's core classes, which no registry serves: only the members that
 * FileGdbApiWrapper calls. Features read their well-known binary with NetTopologySuite; the proj4
 * conversion reads the WKT with ProjNET and writes the geographic and common projected cases.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace ThinkGeo.MapSuite.Core
{
    public enum WellKnownType { Invalid, Point, Line, Polygon, Multipoint, Multiline, Multipolygon }

    public class Feature
    {
        private readonly Geometry geometry;

        public Feature(byte[] wellKnownBinary)
        {
            geometry = new WKBReader().Read(wellKnownBinary);
            // Id is left null here. Map Suite's Feature gives a new GUID string as the id when
            // none is passed.
            ColumnValues = new Dictionary<string, string>();
        }

        public string Id { get; set; }

        public Dictionary<string, string> ColumnValues { get; private set; }

        public WellKnownType GetWellKnownType()
        {
            switch (geometry.OgcGeometryType)
            {
                case OgcGeometryType.Point: return WellKnownType.Point;
                case OgcGeometryType.LineString: return WellKnownType.Line;
                case OgcGeometryType.Polygon: return WellKnownType.Polygon;
                case OgcGeometryType.MultiPoint: return WellKnownType.Multipoint;
                case OgcGeometryType.MultiLineString: return WellKnownType.Multiline;
                case OgcGeometryType.MultiPolygon: return WellKnownType.Multipolygon;
                default: return WellKnownType.Invalid;
            }
        }

        public RectangleShape GetBoundingBox()
        {
            var envelope = geometry.EnvelopeInternal;
            return new RectangleShape(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
        }
    }

    public class PointShape
    {
        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class RectangleShape
    {
        public RectangleShape()
            : this(0, 0, 0, 0)
        { }

        public RectangleShape(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            LowerLeftPoint = new PointShape(upperLeftX, lowerRightY);
            UpperRightPoint = new PointShape(lowerRightX, upperLeftY);
        }

        public PointShape LowerLeftPoint { get; private set; }

        public PointShape UpperRightPoint { get; private set; }
    }

    public class FeatureSourceColumn
    {
        public FeatureSourceColumn(string columnName, string typeName, int maxLength)
        {
            ColumnName = columnName;
            TypeName = typeName;
            MaxLength = maxLength;
        }

        public string ColumnName { get; set; }

        public string TypeName { get; set; }

        public int MaxLength { get; set; }
    }

    public struct Vertex
    {
        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class TransactionResult
    {
        public int TotalSuccessCount { get; set; }

        public int TotalFailureCount { get; set; }

        public Dictionary<string, string> FailureReasons { get; } = new Dictionary<string, string>();
    }

    public static class MapEngine
    {
        /// <summary>One text column per column name, one row per feature of its column values.</summary>
        public static DataTable LoadDataTable(IEnumerable<Feature> features, IEnumerable<string> columnNames)
        {
            var table = new DataTable();
            foreach (var columnName in columnNames)
                table.Columns.Add(columnName);
            foreach (var feature in features)
            {
                var row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                    row[column] = feature.ColumnValues.TryGetValue(column.ColumnName, out var value) ? value : null;
                table.Rows.Add(row);
            }
            return table;
        }
    }

    public class Proj4Projection
    {
        private static readonly Dictionary<string, string> Proj4Parameters = new Dictionary<string, string>
        {
            { "latitude_of_origin", "lat_0" }, { "latitude_of_center", "lat_0" }, { "central_meridian", "lon_0" }, { "longitude_of_center", "lon_0" },
            { "scale_factor", "k" }, { "false_easting", "x_0" }, { "false_northing", "y_0" }, { "standard_parallel_1", "lat_1" }, { "standard_parallel_2", "lat_2" }
        };

        /// <summary>The proj4 string of a geographic, transverse Mercator, Mercator, Lambert conformal conic or Albers WKT.</summary>
        public static string ConvertPrjToProj4(string prjContent)
        {
            var coordinateSystem = CoordinateSystemWktReader.Parse(prjContent);
            if (coordinateSystem is GeographicCoordinateSystem geographic)
                return "+proj=longlat" + Ellipsoid(geographic) + " +no_defs";

            var projected = (ProjectedCoordinateSystem)coordinateSystem;
            string className = projected.Projection.ClassName.ToLowerInvariant().Replace(' ', '_');
            string proj;
            // Only these four projection classes are written, and any other throws
            // NotSupportedException. A WKT that is neither geographic nor projected already fails
            // the cast above. Map Suite's own conversion covers a much wider set of projections.
            if (className.StartsWith("transverse_mercator")) proj = "tmerc";
            else if (className.StartsWith("mercator")) proj = "merc";
            else if (className.StartsWith("lambert_conformal_conic")) proj = "lcc";
            else if (className.StartsWith("albers")) proj = "aea";
            else throw new NotSupportedException(projected.Projection.ClassName + " is not supported");

            string result = "+proj=" + proj;
            for (int i = 0; i < projected.Projection.NumParameters; i++)
            {
                var parameter = projected.Projection.GetParameter(i);
                if (Proj4Parameters.TryGetValue(parameter.Name.ToLowerInvariant(), out var name))
                    result += " +" + name + "=" + parameter.Value.ToString(CultureInfo.InvariantCulture);
            }
            return result + Ellipsoid(projected.GeographicCoordinateSystem) + " +to_meter=" + projected.LinearUnit.MetersPerUnit.ToString(CultureInfo.InvariantCulture) + " +no_defs";
        }

        private static string Ellipsoid(GeographicCoordinateSystem geographic)
        {
            var ellipsoid = geographic.HorizontalDatum.Ellipsoid;
            return " +a=" + ellipsoid.SemiMajorAxis.ToString(CultureInfo.InvariantCulture) + " +rf=" + ellipsoid.InverseFlattening.ToString(CultureInfo.InvariantCulture);
        }
    }
}
