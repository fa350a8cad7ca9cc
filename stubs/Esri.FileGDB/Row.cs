/*
 * Part of the working replacement of the File Geodatabase API (see Geodatabase.cs): rows, field
 * information, shape buffers in the Esri shape-buffer layout and the small value types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Esri.FileGDB
{
    public enum FieldType { SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML }

    public enum RowInstance { FileGDBRowRecycling, FileGDBRowUpdating }

    public enum GeometryType { Point = 1, Polyline = 3, Polygon = 5, Multipoint = 8 }

    public class Row
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public FieldInfo FieldInformation { get; internal set; }

        public bool IsNull(string name)
        {
            if (!Values.TryGetValue(name, out var value))
                throw new ArgumentException("No field named " + name);
            return value == null;
        }

        public int GetOID() { return Convert.ToInt32(Values[FieldInformation.GetFieldName(FieldType.OID)]); }
        public Guid GetGlobalID() { return GetGUID(FieldInformation.GetFieldName(FieldType.GlobalID)); }
        public ShapeBuffer GetGeometry() { return new ShapeBuffer((byte[])Values[FieldInformation.GetFieldName(FieldType.Geometry)]); }
        public short GetShort(string name) { return Convert.ToInt16(Values[name]); }
        public int GetInteger(string name) { return Convert.ToInt32(Values[name]); }
        public float GetFloat(string name) { return Convert.ToSingle(Values[name]); }
        public double GetDouble(string name) { return Convert.ToDouble(Values[name]); }
        public string GetString(string name) { return Convert.ToString(Values[name], CultureInfo.InvariantCulture); }
        public string GetXML(string name) { return GetString(name); }
        public DateTime GetDate(string name) { return DateTime.Parse(GetString(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
        public Guid GetGUID(string name) { return new Guid(GetString(name)); }
        public ByteArray GetBinary(string name) { return new ByteArray((byte[])Values[name]); }
        public ByteArray GetRaster(string name) { return GetBinary(name); }

        public void SetShort(string name, short value) { Values[name] = value; }
        public void SetInteger(string name, int value) { Values[name] = value; }
        public void SetFloat(string name, float value) { Values[name] = value; }
        public void SetDouble(string name, double value) { Values[name] = value; }
        public void SetString(string name, string value) { Values[name] = value; }
        public void SetXML(string name, string value) { Values[name] = value; }
        public void SetDate(string name, DateTime value) { Values[name] = value.ToString("o", CultureInfo.InvariantCulture); }
        public void SetGUID(string name, Guid value) { Values[name] = value.ToString("B").ToUpperInvariant(); }
        public void SetBinary(string name, ByteArray value) { Values[name] = value.byteArray.Take((int)value.inUseLength).ToArray(); }
        public void SetGeometry(ShapeBuffer shape) { Values[FieldInformation.GetFieldName(FieldType.Geometry)] = shape.shapeBuffer; }
    }

    public class RowCollection : IEnumerable<Row>
    {
        private readonly List<Row> rows;

        internal RowCollection(List<Row> rows)
        {
            this.rows = rows;
        }

        public IEnumerator<Row> GetEnumerator() { return rows.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class FieldInfo
    {
        private readonly List<Tuple<string, FieldType, int>> fields = new List<Tuple<string, FieldType, int>>();

        public int Count { get { return fields.Count; } }
        public string GetFieldName(int i) { return fields[i].Item1; }
        public FieldType GetFieldType(int i) { return fields[i].Item2; }
        public int GetFieldLength(int i) { return fields[i].Item3; }

        internal void Add(string name, FieldType type, int length) { fields.Add(Tuple.Create(name, type, length)); }
        internal int IndexOf(string name) { return fields.FindIndex(field => string.Equals(field.Item1, name, StringComparison.OrdinalIgnoreCase)); }
        internal string GetFieldName(FieldType type) { return fields.FirstOrDefault(field => field.Item2 == type)?.Item1; }

        internal static FieldType GetFieldTypeOf(object value)
        {
            if (value is long) return FieldType.Integer;
            if (value is double) return FieldType.Double;
            if (value is byte[]) return FieldType.Blob;
            return FieldType.String;
        }
    }

    /// <summary>A shape in the Esri shape-buffer layout: type, then for points x and y; else the box, the counts, the part starts and the points.</summary>
    public class ShapeBuffer
    {
        public byte[] shapeBuffer;
        public GeometryType geometryType;

        public ShapeBuffer(byte[] shapeBuffer)
        {
            this.shapeBuffer = shapeBuffer;
            geometryType = (GeometryType)BitConverter.ToInt32(shapeBuffer, 0);
        }

        /// <summary>Writes a point (one part of one point), a multipoint (one part) or a polyline or polygon (one part per line or ring).</summary>
        public static ShapeBuffer Create(GeometryType type, params Point[][] parts)
        {
            var points = parts.SelectMany(part => part).ToArray();
            var bytes = new List<byte>(BitConverter.GetBytes((int)type));
            if (type != GeometryType.Point)
            {
                foreach (var bound in new[] { points.Min(p => p.x), points.Min(p => p.y), points.Max(p => p.x), points.Max(p => p.y) })
                    bytes.AddRange(BitConverter.GetBytes(bound));
                if (type != GeometryType.Multipoint)
                {
                    bytes.AddRange(BitConverter.GetBytes(parts.Length));
                    bytes.AddRange(BitConverter.GetBytes(points.Length));
                    for (int i = 0, start = 0; i < parts.Length; start += parts[i].Length, i++)
                        bytes.AddRange(BitConverter.GetBytes(start));
                }
                else
                    bytes.AddRange(BitConverter.GetBytes(points.Length));
            }
            foreach (var point in points)
            {
                bytes.AddRange(BitConverter.GetBytes(point.x));
                bytes.AddRange(BitConverter.GetBytes(point.y));
            }
            return new ShapeBuffer(bytes.ToArray());
        }

        /// <summary>xMin, yMin, xMax or yMax (0 to 3) of a shape buffer.</summary>
        internal static double GetExtent(byte[] shape, int i)
        {
            if (BitConverter.ToInt32(shape, 0) == (int)GeometryType.Point)
                return BitConverter.ToDouble(shape, i % 2 == 0 ? 4 : 12);
            return BitConverter.ToDouble(shape, 4 + 8 * i);
        }
    }

    public class Envelope
    {
        public double xMin, yMin, xMax, yMax;

        public Envelope(double xMin, double yMin, double xMax, double yMax)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
        }
    }

    public class ByteArray : IDisposable
    {
        public byte[] byteArray;
        public uint inUseLength;

        public ByteArray(uint length)
        {
            byteArray = new byte[length];
        }

        internal ByteArray(byte[] bytes)
        {
            byteArray = bytes;
            inUseLength = (uint)bytes.Length;
        }

        public void Dispose()
        {
        }
    }

    public class Point
    {
        public double x, y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
