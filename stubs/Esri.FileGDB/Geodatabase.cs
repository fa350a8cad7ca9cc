/*
 * Working replacement of the File Geodatabase API, which no registry serves. It keeps a
 * geodatabase as one SQLite database file (gdb.sqlite) inside the geodatabase folder: the
 * dataset definitions in GDB_Items, the fields in GDB_Fields and each table as an SQLite table
 * whose shapes are Esri shape buffers. Only the members that FileGdbApiWrapper and its callers use.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Esri.FileGDB
{
    public class Geodatabase
    {
        private const string DatabaseFileName = "gdb.sqlite";
        private readonly SqliteConnection connection;

        private Geodatabase(string path)
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(path, DatabaseFileName), Pooling = false }.ToString());
            connection.Open();
            connection.CreateFunction<byte[], long, double?>("gdb_extent", (shape, i) => shape == null ? null : ShapeBuffer.GetExtent(shape, (int)i));
        }

        public static Geodatabase Create(string path)
        {
            if (Directory.Exists(path))
                throw new IOException("The geodatabase already exists: " + path);
            Directory.CreateDirectory(path);
            var geodatabase = new Geodatabase(path);
            geodatabase.Execute("CREATE TABLE GDB_Items (Name TEXT PRIMARY KEY, DatasetType TEXT, Definition TEXT)");
            geodatabase.Execute("CREATE TABLE GDB_Fields (TableName TEXT, Name TEXT, Type TEXT, Length INTEGER)");
            return geodatabase;
        }

        public static Geodatabase Open(string path)
        {
            if (!File.Exists(Path.Combine(path, DatabaseFileName)))
                throw new FileNotFoundException("No geodatabase at " + path);
            return new Geodatabase(path);
        }

        public void Close()
        {
            connection.Dispose();
        }

        public Table CreateTable(string xml)
        {
            var definition = XElement.Parse(xml);
            string name = definition.Element("Name").Value;
            string datasetType = definition.Element("ShapeType") != null ? "Feature Class" : "Table";
            Execute("INSERT INTO GDB_Items (Name, DatasetType, Definition) VALUES ($p0, $p1, $p2)", name, datasetType, xml);
            var columns = definition.Descendants("Field").Select(field => AddFieldDefinition(name, field)).ToList();
            Execute("CREATE TABLE " + Quote(name) + " (" + string.Join(", ", columns) + ")");
            return new Table(this, name);
        }

        public Table OpenTable(string name)
        {
            name = name.TrimStart('\\');
            if (Query("SELECT Name FROM GDB_Items WHERE Name = $p0", null, name).Count == 0)
                throw new ArgumentException("No table named " + name);
            return new Table(this, name);
        }

        public string GetDatasetDefinition(string path, string datasetType)
        {
            var rows = Query("SELECT Definition FROM GDB_Items WHERE Name = $p0 AND DatasetType = $p1", null, path.TrimStart('\\'), datasetType);
            if (rows.Count == 0)
                throw new ArgumentException("No " + datasetType + " at " + path);
            return rows[0].GetString("Definition");
        }

        /// <summary>
        /// parentPath is ignored in this stub, which returns every dataset of the type, each with a
        /// leading backslash; the API lists only the children of parentPath.
        /// </summary>
        public string[] GetChildDatasets(string parentPath, string datasetType)
        {
            return Query("SELECT Name FROM GDB_Items WHERE DatasetType = $p0", null, datasetType).Select(row => "\\" + row.GetString("Name")).ToArray();
        }

        public RowCollection ExecuteSQL(string sql)
        {
            return new RowCollection(Query(sql, GetFields(null)));
        }

        internal static string Quote(string identifier)
        {
            return "\"" + identifier.Trim().Replace("\"", "\"\"") + "\"";
        }

        internal string AddFieldDefinition(string tableName, XElement field)
        {
            string name = field.Element("Name").Value;
            var type = (FieldType)Enum.Parse(typeof(FieldType), field.Element("Type").Value.Replace("esriFieldType", string.Empty));
            Execute("INSERT INTO GDB_Fields (TableName, Name, Type, Length) VALUES ($p0, $p1, $p2, $p3)", tableName, name, type.ToString(), int.Parse(field.Element("Length")?.Value ?? "0"));
            switch (type)
            {
                case FieldType.OID:
                    return Quote(name) + " INTEGER PRIMARY KEY";
                case FieldType.SmallInteger:
                case FieldType.Integer:
                    return Quote(name) + " INTEGER";
                case FieldType.Single:
                case FieldType.Double:
                    return Quote(name) + " REAL";
                case FieldType.Geometry:
                case FieldType.Blob:
                case FieldType.Raster:
                    return Quote(name) + " BLOB";
                default:
                    return Quote(name) + " TEXT";
            }
        }

        internal FieldInfo GetFields(string tableName)
        {
            var fields = new FieldInfo();
            foreach (var row in Query("SELECT Name, Type, Length FROM GDB_Fields WHERE $p0 IS NULL OR TableName = $p0 ORDER BY rowid", null, tableName))
                fields.Add(row.GetString("Name"), (FieldType)Enum.Parse(typeof(FieldType), row.GetString("Type")), row.GetInteger("Length"));
            return fields;
        }

        internal int Execute(string sql, params object[] values)
        {
            using (var command = CreateCommand(sql, values))
                return command.ExecuteNonQuery();
        }

        internal object ExecuteScalar(string sql, params object[] values)
        {
            using (var command = CreateCommand(sql, values))
                return command.ExecuteScalar();
        }

        /// <summary>Runs the SQL and reads its rows; a column's type comes from the known fields, else from its value.</summary>
        internal List<Row> Query(string sql, FieldInfo knownFields, params object[] values)
        {
            var rows = new List<Row>();
            using (var command = CreateCommand(sql, values))
            using (var reader = command.ExecuteReader())
            {
                FieldInfo fields = null;
                while (reader.Read())
                {
                    var row = new Row();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row.Values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (fields == null)
                    {
                        fields = new FieldInfo();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            int known = knownFields == null ? -1 : knownFields.IndexOf(reader.GetName(i));
                            if (known >= 0)
                                fields.Add(reader.GetName(i), knownFields.GetFieldType(known), knownFields.GetFieldLength(known));
                            else
                                fields.Add(reader.GetName(i), FieldInfo.GetFieldTypeOf(row.Values[reader.GetName(i)]), 0);
                        }
                    }
                    row.FieldInformation = fields;
                    rows.Add(row);
                }
            }
            return rows;
        }

        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return command;
        }
    }
}
