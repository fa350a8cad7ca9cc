/*
 * Wraps an Esri File Geodatabase for a ThinkGeo map layer: it opens and creates geodatabases and
 * tables, reads rows as features and edits rows and fields. Each instance is bound to one
 * geodatabase path, one table name and an optional feature-id column. Open geodatabases and tables
 * sit in process-wide static caches guarded by one shared lock, so instances that use the same
 * path and table share the same native handles until Close or DisposeGeodatatable releases them.
 * Reads run a table search and pass each row through ConvertRowToFeature, which turns the Esri
 * shape buffer into well-known binary and adds the requested column values as strings. Writes turn
 * string column values back into typed field values.
 */
using Esri.FileGDB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ThinkGeo.MapSuite.Core;

namespace FileGdbApiWrapper
{
    /// <summary>
    /// Instances hold only the path, table name, id column and a lazily filled column list; every
    /// native handle comes from the static caches, so two instances with the same path and table
    /// work on the same Table object.
    /// </summary>
    public class FileGdbApiWrapper
    {
        /// <summary>
        /// Path of the geodatabase folder, used exactly as given as the key into the geodatabase
        /// cache; a differently spelled path to the same folder opens a second handle.
        /// </summary>
        [Obfuscation]
        private string pathName;
        [Obfuscation]
        private string tableName;
        [Obfuscation]
        private string featureIdColumn;
        [Obfuscation]
        private Collection<FeatureSourceColumn> featureSourceColumns;

        /// <summary>
        /// Single lock shared by every instance. C# lock is re-entrant on the same thread, so
        /// GetGeodatatable can take it and then call GetGeodatabase, which takes it again.
        /// </summary>
        private static object locker;
        /// <summary>
        /// Open geodatabases keyed by path string.
        /// </summary>
        private static ConcurrentDictionary<string, Geodatabase> geodatabaseCaches;
        /// <summary>
        /// Open tables per geodatabase, keyed by the Geodatabase object itself and then by table
        /// name.
        /// </summary>
        private static ConcurrentDictionary<Geodatabase, Dictionary<string, Table>> geodatatableCaches;

        static FileGdbApiWrapper()
        {
            locker = new object();
            geodatabaseCaches = new ConcurrentDictionary<string, Geodatabase>();
            geodatatableCaches = new ConcurrentDictionary<Geodatabase, Dictionary<string, Table>>();
        }

        /// <summary>
        /// Uses an empty feature-id column, so ConvertRowToFeature leaves Feature.Id unset; the
        /// id-based queries need a real column name.
        /// </summary>
        public FileGdbApiWrapper(string pathName, string tableName)
            : this(pathName, tableName, string.Empty)
        { }

        public FileGdbApiWrapper(string pathName, string tableName, string featureIdColumn)
            : base()
        {
            this.featureIdColumn = featureIdColumn;
            this.pathName = pathName;
            this.tableName = tableName;
        }

        /// <summary>
        /// Instance shortcut that resolves this wrapper's path through the shared cache.
        /// </summary>
        private Geodatabase GetGeodatabase()
        {
            return GetGeodatabase(pathName);
        }

        /// <summary>
        /// Returns the cached handle for the path, or opens it and caches it on first use; the
        /// handle stays open until DisposeGeodatabase removes it.
        /// </summary>
        private static Geodatabase GetGeodatabase(string pathName)
        {
            Geodatabase result;
            lock (locker)
            {
                if (geodatabaseCaches.ContainsKey(pathName))
                    return geodatabaseCaches[pathName];

                var geodatabase = Geodatabase.Open(pathName);
                geodatabaseCaches[pathName] = geodatabase;

                result = geodatabase;
            }
            return result;
        }

        /// <summary>
        /// Instance shortcut for this wrapper's path and table.
        /// </summary>
        private Table GetGeodatatable()
        {
            return GetGeodatatable(pathName, tableName);
        }

        /// <summary>
        /// Opens the geodatabase through its cache, then finds or creates that geodatabase's table
        /// dictionary and opens the table once per name.
        /// </summary>
        private static Table GetGeodatatable(string pathName, string tableName)
        {
            lock (locker)
            {
                var geodatabase = GetGeodatabase(pathName);

                Dictionary<string, Table> geodatatablesDic = null;

                // A missing entry and a null entry both get a fresh dictionary, so the lookup
                // below never runs on null.
                if (!geodatatableCaches.ContainsKey(geodatabase) || geodatatableCaches[geodatabase] == null)
                {
                    geodatatablesDic = new Dictionary<string, Table>();
                    geodatatableCaches[geodatabase] = geodatatablesDic;
                }
                else
                    geodatatablesDic = geodatatableCaches[geodatabase];

                if (geodatatablesDic.ContainsKey(tableName))
                    return geodatatablesDic[tableName];

                var geodatatable = geodatabase.OpenTable(tableName);
                geodatatablesDic[tableName] = geodatatable;

                return geodatatable;
            }
        }

        /// <summary>
        /// Creates an empty geodatabase at the path and closes it at once; it is not put in the
        /// cache, so the next GetGeodatabase call reopens it.
        /// </summary>
        public static void CreateFileGeoDatabase(string fileGeoDatabasePathName)
        {
            lock (locker)
            {
                Geodatabase.Create(fileGeoDatabasePathName).Close();
            }
        }

        /// <summary>
        /// Creates a feature class from an XML template and adds one field per column. The
        /// geodatabase stays cached, but the new table is closed and not cached.
        /// </summary>
        public static void CreateTable(string fileGeoDatabasePathName, string tableName, WellKnownType wellKnownType, IEnumerable<FeatureSourceColumn> columns)
        {
            lock (locker)
            {
                var gdb = GetGeodatabase(fileGeoDatabasePathName);

                // Unsupported geometry types give "invalid", which goes into the XML as it is.
                var geometryType = GetShapeTypeFromWellKnownType(wellKnownType);
                // The template carries %Name% and %ShapeType% placeholders, which are filled by
                // plain text replacement, e.g. table "Roads" with Line gives ShapeType
                // esriGeometryPolyline.
                var createTableXml = Templates.XmlTemplate.Replace("%Name%", tableName).Replace("%ShapeType%", geometryType);

                Table table = gdb.CreateTable(createTableXml);
                try
                {
                    foreach (var column in columns)
                    {
                        // Each column starts from the column template, which must hold Type,
                        // Length and DefaultValue nodes; SelectSingleNode returns null for a
                        // missing one and the next line would fail.
                        string columnXml = Templates.ColumnTemplate.Replace("%Name%", column.ColumnName);

                        var xmlDoc = new XmlDocument();
                        xmlDoc.Load(new StringReader(columnXml));

                        var typeNode = xmlDoc.SelectSingleNode("//Type");
                        // Maps the ThinkGeo type name to an Esri field type string; an unknown
                        // name throws ArgumentException and ends the loop.
                        var fieldType = GetEsriFieldTypeString(column.TypeName);
                        typeNode.InnerText = fieldType;

                        var lengthNode = xmlDoc.SelectSingleNode("//Length");
                        lengthNode.InnerText = column.MaxLength.ToString();

                        // Date fields get a date-typed default: the first attribute of
                        // DefaultValue is set to xs:dateTime and the text to the minimum date.
                        if (fieldType == "esriFieldTypeDate")
                        {
                            var xmlElement = xmlDoc.SelectSingleNode("//DefaultValue");
                            xmlElement.Attributes[0].Value = "xs:dateTime";
                            xmlElement.InnerText = "0001-01-01T00:00:00";
                        }

                        // Serializes the edited XML back to a string, because AddField takes the
                        // field definition as XML text.
                        StringWriter stringWriter = new StringWriter();
                        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                        xmlDoc.WriteTo(xmlTextWriter);

                        table.AddField(stringWriter.ToString());
                    }
                }
                finally
                {
                    // Runs even when a column throws, so the native table handle is released;
                    // fields added before the failure stay in the table.
                    table.Close();
                }
            }
        }

        /// <summary>
        /// Adds a field to this wrapper's table unless a field with that exact name already exists.
        /// </summary>
        public void AddColumnName(FeatureSourceColumn column)
        {
            lock (locker)
            {
                var geodatatable = GetGeodatatable();
                // Name comparison is exact and case-sensitive, as Collection.Contains uses string
                // equality.
                if (GetFieldNames(pathName, tableName).Contains(column.ColumnName))
                    return;
                else
                {
                    //Add empty attribute value
                    string columnValue = GetFieldStringByFeatureSourceColumn(column);
                    // The definition comes from GetFieldStringByFeatureSourceColumn, which knows
                    // only five types and maps the rest to String.
                    geodatatable.AddField(columnValue);
                }
            }
        }

        /// <summary>
        /// Deletes the field only when the name exists, so an unknown name is a silent no-op.
        /// </summary>
        public void DeleteColumnName(string columnName)
        {
            lock (locker)
            {
                var geodatatable = GetGeodatatable();
                if (GetFieldNames(pathName, tableName).Contains(columnName))
                    geodatatable.DeleteField(columnName);
            }
        }

        /// <summary>
        /// Replaces a field by copying the table's rows out, deleting the old field and every row,
        /// adding the new field and inserting the copied rows back. The whole sequence runs under
        /// the shared lock.
        /// </summary>
        public void EditColumnName(string oldColumnName, FeatureSourceColumn newColumn)
        {
            lock (locker)
            {
                Geodatabase tempGeodatabase = null;
                try
                {
                    //Create a temp geodatabase
                    string prefix = "temp_";
                    // E.g. data\roads.gdb gives the sibling folder data\temp_roads.gdb.
                    string gdbName = Path.GetFileName(pathName);
                    string tempPath = Path.Combine(Path.GetDirectoryName(pathName), prefix + gdbName);
                    Directory.CreateDirectory(tempPath);

                    DirectoryInfo sourceDirectory = new DirectoryInfo(pathName);
                    // Only files directly inside the geodatabase folder are copied; File.Copy does
                    // not overwrite, so files left in the temp folder by an earlier failed run
                    // make it throw.
                    foreach (var temp in sourceDirectory.GetFiles())
                    {
                        File.Copy(temp.FullName, Path.Combine(tempPath, temp.Name));
                    }

                    // The copy is opened directly and not cached, so it stays independent of the
                    // live table being edited.
                    tempGeodatabase = Geodatabase.Open(tempPath);
                    var tempGeodataTable = tempGeodatabase.OpenTable(tableName);
                    // The live table comes from the shared cache, so every other wrapper on this
                    // table sees the edits.
                    var currentGeodatatable = GetGeodatatable();

                    //Delete the old field and all rows in the current table
                    currentGeodatatable.DeleteField(oldColumnName);
                    // Rows are deleted under load-only mode and a write lock; both are switched
                    // off again before the new field is added.
                    currentGeodatatable.LoadOnlyMode(true);
                    currentGeodatatable.SetWriteLock();
                    // Searching all fields with an empty where clause returns every row.
                    var oldRows = currentGeodatatable.Search("*", "", RowInstance.FileGDBRowRecycling);
                    foreach (var row in oldRows)
                    {
                        currentGeodatatable.Delete(row);
                    }
                    currentGeodatatable.LoadOnlyMode(false);
                    currentGeodatatable.FreeWriteLock();

                    //Add the new field, load data from the temp Geodatabase
                    AddColumnName(newColumn);
                    // Same load-only and write-lock bracket as the delete loop, this time around
                    // the bulk insert from the copy.
                    currentGeodatatable.LoadOnlyMode(true);
                    currentGeodatatable.SetWriteLock();
                    var rows = tempGeodataTable.Search("*", "", RowInstance.FileGDBRowRecycling);
                    foreach (var row in rows)
                    {
                        // Rows read from the copy still carry the old field layout.
                        currentGeodatatable.Insert(row);
                    }
                    currentGeodatatable.LoadOnlyMode(false);
                    currentGeodatatable.FreeWriteLock();

                    //Delete Temp Geodatabase
                    tempGeodataTable.Close();
                    // The copy must be closed before its folder can be deleted.
                    tempGeodatabase.Close();
                    Directory.Delete(tempPath, true);
                }
                catch
                {
                    //Keep the temp Geodatabase, it may hold the only copy of the rows
                    if (tempGeodatabase != null)
                        tempGeodatabase.Close();
                    // Rethrows the original exception after closing the copy, so the caller sees
                    // the real failure.
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the feature class definition XML and maps its ShapeType to a WellKnownType; any
        /// failure, including a plain table with no ShapeType, returns Invalid.
        /// </summary>
        public WellKnownType GetWellKnownType()
        {
            try
            {
                var gdb = GetGeodatabase();
                string desXml = string.Empty;
                lock (locker)
                {
                    //When ESRI API opens a feature Dataset the table name has a "\" in front of it, so we just need to add "\" to the table name as well.
                    desXml = gdb.GetDatasetDefinition(@"\" + tableName, "Feature Class");
                }
                // E.g. esriGeometryPolyline becomes Polyline and then Line; esriGeometryPoint
                // becomes Point.
                string geometryType = System.Xml.Linq.XElement.Parse(desXml).Element("ShapeType").Value.Replace("esriGeometry", string.Empty).Replace("Polyline", "Line");

                // A name with no matching enum member, such as Multipatch, makes Enum.Parse throw
                // and the catch returns Invalid.
                return (WellKnownType)Enum.Parse(typeof(WellKnownType), geometryType);
            }
            catch
            {
                return WellKnownType.Invalid;
            }
        }

        /// <summary>
        /// Reads the WKT of the feature class's spatial reference and converts it to a Proj4
        /// string; returns null on any failure, e.g. a plain table with no SpatialReference
        /// element.
        /// </summary>
        public string GetInternalProj4ProjectionParametersString()
        {
            try
            {
                var gdb = GetGeodatabase();
                string desXml = string.Empty;
                lock (locker)
                {
                    desXml = gdb.GetDatasetDefinition(@"\" + tableName, "Feature Class");
                }

                string prjContent = System.Xml.Linq.XElement.Parse(desXml).Element("SpatialReference").Element("WKT").Value;
                return Proj4Projection.ConvertPrjToProj4(prjContent);
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps a WellKnownType to the Esri ShapeType text used in the table template; single and
        /// multi variants share one Esri type.
        /// </summary>
        private static string GetShapeTypeFromWellKnownType(WellKnownType wellKnownType)
        {
            var geometryType = "invalid";
            switch (wellKnownType)
            {
                case WellKnownType.Line:
                case WellKnownType.Multiline:
                    geometryType = "esriGeometryPolyline";
                    break;

                case WellKnownType.Point:
                    geometryType = "esriGeometryPoint";
                    break;

                case WellKnownType.Multipoint:
                    geometryType = "esriGeometryMultipoint";
                    break;

                case WellKnownType.Polygon:
                case WellKnownType.Multipolygon:
                    geometryType = "esriGeometryPolygon";
                    break;
                default:
                    break;
            }

            return geometryType;
        }

        /// <summary>
        /// Does nothing; handles are opened lazily by the first call that needs them.
        /// </summary>
        public void Open()
        {
        }

        /// <summary>
        /// Releases this wrapper's table from the shared cache, which also closes the geodatabase
        /// once none of its tables stay cached; other wrappers sharing that table lose it as well.
        /// </summary>
        public void Close()
        {
            DisposeGeodatatable(pathName, tableName);
        }

        /// <summary>
        /// Lists field names in the table's field order, opening and caching the table if needed.
        /// </summary>
        public static Collection<string> GetFieldNames(string gdbPath, string tableName)
        {
            lock (locker)
            {
                var geodatatable = GetGeodatatable(gdbPath, tableName);
                Collection<string> fieldNames = new Collection<string>();
                for (int i = 0; i < geodatatable.FieldInformation.Count; i++)
                {
                    fieldNames.Add(geodatatable.FieldInformation.GetFieldName(i));
                }
                return fieldNames;
            }
        }

        /// <summary>
        /// Collects feature classes and tables inside each feature dataset first, then those at the
        /// root, in the order the API returns them.
        /// </summary>
        public static Collection<string> GetTableNames(string gdbPath)
        {
            lock (locker)
            {
                var gdb = GetGeodatabase(gdbPath);

                var childDatasets = new List<string>();
                // Feature datasets are searched only one level below the root.
                foreach (var featureDataset in gdb.GetChildDatasets("\\", "Feature Dataset"))
                {
                    childDatasets.AddRange(gdb.GetChildDatasets(featureDataset, "Feature Class"));
                    childDatasets.AddRange(gdb.GetChildDatasets(featureDataset, "Table"));
                }

                childDatasets.AddRange(gdb.GetChildDatasets(@"\", "Feature Class"));
                childDatasets.AddRange(gdb.GetChildDatasets(@"\", "Table"));

                return new Collection<string>(childDatasets);
            }
        }

        /// <summary>
        /// Returns the table extent as (minX, maxY, maxX, minY), i.e. upper-left then lower-right;
        /// when any bound is NaN, e.g. for an empty table, it returns a zero rectangle.
        /// </summary>
        public RectangleShape GetBoundingBox()
        {
            RectangleShape result = new RectangleShape(0, 0, 0, 0);
            var geodatatable = GetGeodatatable();

            if (!double.IsNaN(geodatatable.Extent.xMin) && !double.IsNaN(geodatatable.Extent.xMax) && !double.IsNaN(geodatatable.Extent.yMin) && !double.IsNaN(geodatatable.Extent.yMax))
                result = new RectangleShape(geodatatable.Extent.xMin, geodatatable.Extent.yMax, geodatatable.Extent.xMax, geodatatable.Extent.yMin);

            return result;
        }

        /// <summary>
        /// Builds the column list from the table's field information and caches it in
        /// featureSourceColumns, which GetFieldType reads later.
        /// </summary>
        public Collection<FeatureSourceColumn> GetColumns()
        {
            var geodatatable = GetGeodatatable();
            Collection<FeatureSourceColumn> columns = new Collection<FeatureSourceColumn>();
            for (int i = 0; i < geodatatable.FieldInformation.Count; i++)
            {
                var columnName = geodatatable.FieldInformation.GetFieldName(i);
                var fieldType = geodatatable.FieldInformation.GetFieldType(i);
                var maxLength = geodatatable.FieldInformation.GetFieldLength(i);

                // The type name is the FieldType enum name, e.g. "Integer" or "String", which is
                // exactly what GetFieldType switches on.
                columns.Add(new FeatureSourceColumn(columnName, fieldType.ToString(), maxLength));
            }

            featureSourceColumns = columns;

            return columns;
        }

        /// <summary>
        /// Returns every row that has a non-null geometry as a feature carrying the requested
        /// columns; an empty column list asks the search for all fields.
        /// </summary>
        public Collection<Feature> GetAllFeatures(IEnumerable<string> returningColumnNames)
        {
            lock (locker)
            {
                var geodatatable = GetGeodatatable();
                // E.g. ["NAME","TYPE"] becomes "NAME,TYPE"; no names gives "*".
                string returnColumn = SplitStrings(returningColumnNames, ",");
                var resultRows = geodatatable.Search(returnColumn, "", RowInstance.FileGDBRowRecycling);
                Collection<Feature> features = new Collection<Feature>();
                // With no geometry field the result is empty, because ConvertRowToFeature needs a
                // shape buffer.
                var geometryColumnName = GetGeometryColumn(geodatatable.FieldInformation);

                if (geometryColumnName != string.Empty)
                {
                    foreach (var row in resultRows)
                    {
                        // Rows with a null shape are skipped rather than converted.
                        if (row.IsNull(geometryColumnName))
                            continue;
                        Feature feature = ConvertRowToFeature(returningColumnNames, row);
                        features.Add(feature);
                    }
                }
                return features;
            }
        }

        /// <summary>
        /// Spatial search: the envelope is built from the lower-left and upper-right corners of the
        /// box, and rows with no geometry field or a null shape are dropped as in GetAllFeatures.
        /// </summary>
        public Collection<Feature> GetFeaturesInsideBoundingBox(RectangleShape boundingBox, IEnumerable<string> returningColumnNames)
        {
            //Get a array of return columns
            string returnColumns = SplitStrings(returningColumnNames, ",");

            //Create Envelope according to boundingbox
            Envelope envelope = new Envelope(boundingBox.LowerLeftPoint.X, boundingBox.LowerLeftPoint.Y, boundingBox.UpperRightPoint.X, boundingBox.UpperRightPoint.Y);
            lock (locker)
            {
                //Search Features
                var table = GetGeodatatable();
                // The envelope overload lets the native search filter rows spatially.
                var rows = table.Search(returnColumns, "", envelope, RowInstance.FileGDBRowRecycling);


                //Convert Features
                Collection<Feature> results = new Collection<Feature>();
                // The geometry field is found from the table's schema.
                var geometryColumnName = GetGeometryColumn(table.FieldInformation);
                if (geometryColumnName != string.Empty)
                {
                    foreach (var row in rows)
                    {
                        if (row.IsNull(geometryColumnName))
                            continue;
                        Feature feature = ConvertRowToFeature(returningColumnNames, row);
                        results.Add(feature);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Attribute search with where clause "column = value". The value is inserted as given, so
        /// a text value must arrive already quoted, e.g. NAME = 'Main'.
        /// </summary>
        public Collection<Feature> GetFeaturesByColumnValue(string columnName, string columnValue, IEnumerable<string> returningColumnNames)
        {
            //Get a array of return columns
            string returnColumns = SplitStrings(returningColumnNames, ",");

            //Search Features
            Collection<Feature> features = new Collection<Feature>();

            lock (locker)
            {
                var table = GetGeodatatable();
                var rows = table.Search(returnColumns, columnName + " = " + columnValue, RowInstance.FileGDBRowRecycling);

                // Unlike the other two feature searches, rows are not checked for a null geometry
                // before conversion.
                foreach (var row in rows)
                {
                    var feature = ConvertRowToFeature(returningColumnNames, row);
                    features.Add(feature);
                }
                return features;
            }
        }

        /// <summary>
        /// Builds "id = a or id = b ..." from the ids on the feature-id column and returns the
        /// matching features.
        /// </summary>
        public Collection<Feature> GetFeaturesByIds(IEnumerable<string> ids, IEnumerable<string> returningColumnNames)
        {
            StringBuilder whereClause = new StringBuilder();
            int itemCount = 0;
            foreach (var id in ids)
            {
                // Every id except the last gets a trailing " or "; e.g. ids 3 and 7 on OBJECTID
                // give "OBJECTID = 3 or OBJECTID = 7".
                if (itemCount < ids.Count() - 1)
                {
                    whereClause.Append(featureIdColumn + " = " + id + " or ");
                }
                else
                    whereClause.Append(featureIdColumn + " = " + id);
                itemCount++;
            }
            // No ids means no search: an empty collection comes back at once.
            if (itemCount == 0)
                return new Collection<Feature>();

            //Get a array of return columns
            string returnColumns = SplitStrings(returningColumnNames, ",");

            //Search Features
            Collection<Feature> features = new Collection<Feature>();
            // The clause is built outside the lock, so only the native search and conversion hold
            // it.
            string whereClauseString = whereClause.ToString();
            lock (locker)
            {
                var table = GetGeodatatable();
                var rows = table.Search(returnColumns, whereClauseString, RowInstance.FileGDBRowRecycling);

                foreach (var row in rows)
                {
                    var feature = ConvertRowToFeature(returningColumnNames, row);
                    features.Add(feature);
                }
                return features;
            }
        }

        /// <summary>
        /// Runs the SQL on the geodatabase and returns how many rows its result enumerates; a
        /// statement that yields no rows returns 0.
        /// </summary>
        public int ExecuteNonQuery(string sqlStatement)
        {
            var gdb = GetGeodatabase();
            return gdb.ExecuteSQL(sqlStatement).Count();
        }

        /// <summary>
        /// Runs the SQL and returns its rows as a DataTable built by MapEngine.LoadDataTable from
        /// the converted features.
        /// </summary>
        public DataTable ExecuteQuery(string sqlStatement)
        {
            var gdb = GetGeodatabase();

            Collection<Feature> features = new Collection<Feature>();
            Collection<string> returningColumns = new Collection<string>();

            // Column names are taken from the first row only and then reused for every later row.
            bool isFirstFeature = true;

            lock (locker)
            {
                foreach (var row in gdb.ExecuteSQL(sqlStatement))
                {
                    if (isFirstFeature)
                    {
                        for (int i = 0; i < row.FieldInformation.Count; i++)
                        {
                            returningColumns.Add(row.FieldInformation.GetFieldName(i));
                        }
                        isFirstFeature = false;
                    }
                    // Values are read through GetColumnValue, which looks the type up in this
                    // wrapper's own table columns; a result column that is not in them is read as
                    // String.
                    features.Add(ConvertRowToFeature(returningColumns, row));
                }
            }
            // With no rows the returning-column list stays empty, so the DataTable is built with
            // no columns.
            return MapEngine.LoadDataTable(features, returningColumns);
        }

        /// <summary>
        /// Returns the string value of the first column of the first row, or null when the
        /// statement yields no rows.
        /// </summary>
        public object ExecuteScalar(string sqlStatement)
        {
            var gdb = GetGeodatabase();
            object result = null;

            bool isFirstFeature = true;
            Collection<string> returnColumns = new Collection<string>();
            lock (locker)
            {
                foreach (var row in gdb.ExecuteSQL(sqlStatement))
                {
                    if (isFirstFeature)
                    {
                        for (int i = 0; i < row.FieldInformation.Count; i++)
                        {
                            returnColumns.Add(row.FieldInformation.GetFieldName(i));
                        }
                        isFirstFeature = false;
                    }
                    // Only the first row is read; the loop breaks right after it.
                    result = GetColumnValue(row, returnColumns[0]);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the bounding box of the row whose id matches; with several matches the last one
        /// wins, and with none the default RectangleShape comes back.
        /// </summary>
        public RectangleShape GetBoundingBoxById(string id)
        {
            lock (locker)
            {
                RectangleShape result = new RectangleShape();
                var geodatatable = GetGeodatatable();
                // The id is inserted into the clause as given, with no spaces around "=".
                var rows = geodatatable.Search("*", featureIdColumn + "=" + id, RowInstance.FileGDBRowRecycling);
                foreach (var row in rows)
                {
                    result = ConvertRowToFeature(new Collection<string>(), row).GetBoundingBox();
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the native row count of the table, read under the shared lock.
        /// </summary>
        public int GetCount()
        {
            lock (locker)
            {
                var geodatatable = GetGeodatatable();
                return geodatatable.RowCount;
            }
        }

        /// <summary>
        /// Reads only the first row to find the geometry type; an empty table gives Invalid.
        /// </summary>
        public WellKnownType GetFirstFeaturesWellKnownType()
        {
            lock (locker)
            {
                WellKnownType wellKnownType = WellKnownType.Invalid;
                var geodatatable = GetGeodatatable();
                var rows = geodatatable.Search("*", "", RowInstance.FileGDBRowRecycling);
                foreach (var item in rows)
                {
                    wellKnownType = ConvertRowToFeature(new Collection<string>(), item).GetWellKnownType();
                    break;
                }

                return wellKnownType;
            }
        }

        /// <summary>
        /// Joins items with the separator, e.g. ["A","B","C"] with "," gives "A,B,C"; an empty
        /// sequence gives "*", the search value for all fields.
        /// </summary>
        public static string SplitStrings(IEnumerable<string> items, string separator)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int itemCount = 0;
            foreach (var item in items)
            {
                // items.Count() is evaluated on each pass; the last item is written without a
                // separator.
                if (itemCount < items.Count() - 1)
                {
                    stringBuilder.Append(item + separator);
                }
                else
                    stringBuilder.Append(item);
                itemCount++;
            }
            if (itemCount == 0)
            {
                return "*";
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reads one field as a string according to its type: blobs as Base64, geometry as its type
        /// name, dates and numbers through ToString. A null field gives "", while a type outside
        /// the switch gives null, which ConvertRowToFeature then skips.
        /// </summary>
        public string GetColumnValue(Row row, string fieldName)
        {
            string fieldValue = null;
            // The type comes from the cached column list and not from the row, so a name not in
            // this table reads as String.
            FieldType fieldType = GetFieldType(fieldName);
            if (!row.IsNull(fieldName))
            {
                switch (fieldType)
                {
                    // The native byte array is disposed after its bytes are copied out into the
                    // Base64 string.
                    case FieldType.Blob:
                        ByteArray bytes = row.GetBinary(fieldName);
                        fieldValue = Convert.ToBase64String(bytes.byteArray);
                        bytes.Dispose();
                        break;
                    case FieldType.Date:
                        fieldValue = row.GetDate(fieldName).ToString();
                        break;
                    case FieldType.Double:
                        fieldValue = row.GetDouble(fieldName).ToString();
                        break;
                    case FieldType.GUID:
                        fieldValue = row.GetGUID(fieldName).ToString();
                        break;
                    case FieldType.Geometry:
                        fieldValue = row.GetGeometry().geometryType.ToString();
                        break;
                    case FieldType.GlobalID:
                        fieldValue = row.GetGlobalID().ToString();
                        break;
                    case FieldType.SmallInteger:
                        fieldValue = row.GetShort(fieldName).ToString();
                        break;
                    case FieldType.Integer:
                        fieldValue = row.GetInteger(fieldName).ToString();
                        break;
                    case FieldType.OID:
                        fieldValue = row.GetOID().ToString();
                        break;
                    case FieldType.Raster:
                        fieldValue = row.GetRaster(fieldName).ToString();
                        break;
                    case FieldType.Single:
                        fieldValue = row.GetFloat(fieldName).ToString();
                        break;
                    case FieldType.String:
                        fieldValue = row.GetString(fieldName);
                        break;
                    case FieldType.XML:
                        fieldValue = row.GetXML(fieldName);
                        break;
                    default:
                        break;
                }
            }
            else
                fieldValue = "";
            return fieldValue;
        }

        /// <summary>
        /// Maps a column name to its FieldType using the cached column list, loaded on first use
        /// through GetColumns. Names match case-sensitively and an unknown name gives String.
        /// </summary>
        public FieldType GetFieldType(string fieldName)
        {
            if (featureSourceColumns == null)
                featureSourceColumns = GetColumns();

            FieldType fieldType = FieldType.String;
            // The loop does not stop at a match, so with duplicate names the last one wins.
            foreach (var column in featureSourceColumns)
            {
                if (fieldName.Equals(column.ColumnName))
                {
                    switch (column.TypeName)
                    {
                        case "SmallInteger":
                            fieldType = FieldType.SmallInteger;
                            break;
                        case "Integer":
                            fieldType = FieldType.Integer;
                            break;
                        case "Single":
                            fieldType = FieldType.Single;
                            break;
                        case "Double":
                            fieldType = FieldType.Double;
                            break;
                        case "String":
                            fieldType = FieldType.String;
                            break;
                        case "Date":
                            fieldType = FieldType.Date;
                            break;
                        case "OID":
                            fieldType = FieldType.OID;
                            break;
                        case "Geometry":
                            fieldType = FieldType.Geometry;
                            break;
                        case "Blob":
                            fieldType = FieldType.Blob;
                            break;
                        case "Raster":
                            fieldType = FieldType.Raster;
                            break;
                        case "GUID":
                            fieldType = FieldType.GUID;
                            break;
                        case "GlobalID":
                            fieldType = FieldType.GlobalID;
                            break;
                        case "XML":
                            fieldType = FieldType.XML;
                            break;
                        default:
                            fieldType = FieldType.String;
                            break;
                    }
                }
            }
            return fieldType;
        }

        /// <summary>
        /// Deletes all rows whose id is in the buffer and counts each deleted row as a success. On
        /// any exception one failure is recorded under the first buffered id, and rows already
        /// deleted keep their success counts.
        /// </summary>
        public void ProcessDeleteBuffer(Collection<string> deleteBuffer, TransactionResult result)
        {
            try
            {
                if (deleteBuffer.Count == 0) return;

                // E.g. buffer ["4","9"] on OBJECTID gives "OBJECTID=4 or OBJECTID=9".
                string whereClause = featureIdColumn + "=" + string.Join(" or " + featureIdColumn + "=", deleteBuffer);

                lock (locker)
                {
                    var geodatatable = GetGeodatatable();
                    var rows = geodatatable.Search("*", whereClause, RowInstance.FileGDBRowRecycling);
                    foreach (var item in rows)
                    {
                        geodatatable.Delete(item);
                        result.TotalSuccessCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Keying the failure on the first id means a second failure recorded for the same
                // first id would throw inside the catch, since Add rejects duplicate keys.
                result.FailureReasons.Add(deleteBuffer[0], ex.Message);
                result.TotalFailureCount++;
            }
        }

        /// <summary>
        /// Writes the feature's column values into every row whose id matches and saves each row;
        /// geometry is not changed.
        /// </summary>
        public void UpdateFeature(string id, Feature feature)
        {
            string where = featureIdColumn + " = " + id;
            lock (locker)
            {
                var table = GetGeodatatable();
                // The search uses the updating row mode, so the returned rows can be passed to
                // Update.
                var rows = table.Search("*", where, RowInstance.FileGDBRowUpdating);
                foreach (var row in rows)
                {
                    // Only keys that match a field name in the row are written.
                    InsertColumnValues(feature.ColumnValues, row);
                    table.Update(row);
                }
            }
        }

        /// <summary>
        /// Writes string values into the row by matching each key to a field name and converting to
        /// that field's type; keys with no matching field are ignored.
        /// </summary>
        public void InsertColumnValues(Dictionary<string, string> columnValues, Row row)
        {
            foreach (var kvp in columnValues)
            {
                for (int i = 0; i < row.FieldInformation.Count; i++)
                {
                    if (row.FieldInformation.GetFieldName(i) == kvp.Key)
                    {
                        FieldType fieldType = row.FieldInformation.GetFieldType(i);
                        switch (fieldType)
                        {
                            // Blob values must be Base64, the inverse of what GetColumnValue
                            // produces.
                            case FieldType.Blob:
                                byte[] content = Convert.FromBase64String(kvp.Value);
                                ByteArray bytes = new ByteArray((uint)content.Length);
                                bytes.byteArray = content;
                                bytes.inUseLength = (uint)content.Length;
                                row.SetBinary(kvp.Key, bytes);
                                break;
                            case FieldType.Date:
                                // Text values are parsed with Convert and the current culture, and
                                // a malformed value throws FormatException out of the loop.
                                row.SetDate(kvp.Key, Convert.ToDateTime(kvp.Value));
                                break;
                            case FieldType.Double:
                                row.SetDouble(kvp.Key, Convert.ToDouble(kvp.Value));
                                break;
                            case FieldType.GUID:
                                row.SetGUID(kvp.Key, new Guid(kvp.Value));
                                break;
                            case FieldType.GlobalID:
                                row.SetGUID(kvp.Key, new Guid(kvp.Value));
                                break;
                            case FieldType.SmallInteger:
                                row.SetShort(kvp.Key, Convert.ToInt16(kvp.Value));
                                break;
                            case FieldType.Integer:
                                row.SetInteger(kvp.Key, Convert.ToInt32(kvp.Value));
                                break;
                            case FieldType.Single:
                                row.SetFloat(kvp.Key, Convert.ToSingle(kvp.Value));
                                break;
                            case FieldType.String:
                                row.SetString(kvp.Key, kvp.Value);
                                break;
                            case FieldType.XML:
                                row.SetXML(kvp.Key, kvp.Value);
                                break;
                            // OID, Geometry and Raster fields are not written from string values.
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts an Esri shape buffer into little-endian well-known binary: byte 0 is 1 for
        /// little-endian and byte 1 is the type code (1 point, 2 line, 3 polygon, 4 multipoint, 5
        /// multiline), with room for a 4-byte type. Shape buffers start with a 4-byte type, then a
        /// 32-byte box from offset 4, counts at 36 and 40, and part start indices from 44.
        /// </summary>
        public Feature ConvertShapeBufferToFeature(ShapeBuffer buffer)
        {
            Feature convertedFeature = null;
            //Esri put Feature Type in the 4th byte. But we need it in the 2nd byte in Feature byte array.
            byte[] featureBytes;

            // The shape type field is read from the buffer wrapper.
            byte[] originalFeatureBytes = buffer.shapeBuffer;
            GeometryType esriGeometryType = (GeometryType)buffer.geometryType;

            //Esri Point becomes a WellKnownType Point
            switch (esriGeometryType)
            {
                // A point buffer is a 4-byte type followed by x and y, 20 bytes in all.
                case GeometryType.Point:
                    featureBytes = new Byte[21];
                    featureBytes[0] = 1;
                    // Copying the 20 bytes to offset 1 puts the buffer's type value into the WKB
                    // type slot and x and y after it, giving 21 bytes.
                    Array.Copy(originalFeatureBytes, 0, featureBytes, 1, 20);

                    convertedFeature = new Feature(featureBytes);
                    break;

                //Esri Multipoint becomes a WellKnownType Multipoint
                case GeometryType.Multipoint:
                    // The point count sits after the type and the 32-byte box.
                    int pointCount = BitConverter.ToInt32(originalFeatureBytes, 36);
                    // WKB multipoint: a 9-byte header plus one 21-byte point record per point,
                    // e.g. 3 points need 9 + 63 = 72 bytes.
                    featureBytes = new Byte[9 + pointCount * 21];
                    featureBytes[0] = 1;
                    featureBytes[1] = 4;
                    // The point count goes into bytes 5 to 8 of the header.
                    Array.Copy(BitConverter.GetBytes(pointCount), 0, featureBytes, 5, 4);
                    for (int i = 0; i < pointCount; i++)
                    {
                        // Each point record starts with its own byte order and point type before
                        // 16 bytes of x and y.
                        int pos = 9 + i * 21;
                        featureBytes[pos] = 1;
                        featureBytes[pos + 1] = 1;
                        // Source points start at 40 and take 16 bytes each.
                        Array.Copy(originalFeatureBytes, 40 + i * 16, featureBytes, pos + 5, 16);
                    }

                    convertedFeature = new Feature(featureBytes);
                    break;

                //Esri Polyline becomes a WellKnownType Line or Multiline
                case GeometryType.Polyline:
                    // Polyline buffers hold the part count at 36, the point count at 40 and one
                    // 4-byte start index per part from 44.
                    int numParts = BitConverter.ToInt32(originalFeatureBytes, 36);
                    int numPoints = BitConverter.ToInt32(originalFeatureBytes, 40);
                    // A single part becomes a WKB LineString, with the points starting at 48, i.e.
                    // right after the one part index.
                    if (numParts == 1)
                    {
                        // Header of 9 bytes plus 16 bytes per point, e.g. 4 points need 73 bytes.
                        featureBytes = new Byte[9 + 16 * numPoints];
                        featureBytes[0] = 1;
                        featureBytes[1] = 2;
                        Array.Copy(BitConverter.GetBytes(numPoints), 0, featureBytes, 5, 4);
                        for (int j = 0; j < numPoints; j++)
                        {
                            Array.Copy(originalFeatureBytes, 48 + j * 16, featureBytes, 9 + j * 16, 16);
                        }

                        convertedFeature = new Feature(featureBytes);
                    }
                    else
                    {
                        // WKB MultiLineString: a 9-byte outer header plus a 9-byte header per part
                        // plus 16 bytes per point. E.g. parts [0,3] with 5 points gives 9 + 18 +
                        // 80 = 107 bytes.
                        featureBytes = new Byte[9 + 9 * numParts + numPoints * 16];
                        featureBytes[0] = 1;
                        featureBytes[1] = 5;
                        Array.Copy(BitConverter.GetBytes(numParts), 0, featureBytes, 5, 4);

                        int startIndex = 0;
                        // The loop writes every part except the last, each ending at the next
                        // part's start index.
                        for (int i = 1; i < numParts; i++)
                        {
                            // Start index of part i, which is where part i - 1 ends.
                            int endIndex = BitConverter.ToInt32(originalFeatureBytes, 44 + i * 4);
                            // Offset of part i - 1: outer header, one 9-byte header per earlier
                            // part, 16 bytes per earlier point. In the example, part 0 starts at
                            // 9.
                            int pos = 9 + (i - 1) * 9 + startIndex * 16;
                            featureBytes[pos] = 1;
                            featureBytes[pos + 1] = 2;
                            Array.Copy(BitConverter.GetBytes(endIndex - startIndex), 0, featureBytes, pos + 5, 4);
                            for (int j = 0; j < endIndex - startIndex; j++)
                            {
                                // Source points begin after the part index array at 44 + 4 *
                                // numParts, e.g. offset 52 for two parts.
                                Array.Copy(originalFeatureBytes, 44 + numParts * 4 + startIndex * 16 + j * 16, featureBytes, pos + 9 + j * 16, 16);
                            }
                            startIndex = endIndex;
                        }

                        // The last part holds the points from the last start index on; in the
                        // example 5 - 3 = 2 points.
                        int endIndexLastPart = numPoints - startIndex;
                        // The last part sits at the end of the output, e.g. 107 - 9 - 32 = 66,
                        // right after part 0's 9 + 9 + 48 bytes.
                        int indexOfLastPart = featureBytes.Length - 9 - endIndexLastPart * 16;
                        featureBytes[indexOfLastPart] = 1;
                        featureBytes[indexOfLastPart + 1] = 2;
                        Array.Copy(BitConverter.GetBytes(endIndexLastPart), 0, featureBytes, indexOfLastPart + 5, 4);
                        for (int i = 0; i < endIndexLastPart; i++)
                        {
                            // The last part's points are read from the end of the shape buffer.
                            Array.Copy(originalFeatureBytes, originalFeatureBytes.Length - endIndexLastPart * 16 + i * 16, featureBytes, indexOfLastPart + 9 + i * 16, 16);
                        }

                        convertedFeature = new Feature(featureBytes);
                    }
                    break;

                //Esri Polygon becomes a WellKnownType Polygon
                case GeometryType.Polygon:
                    // Polygon buffers use the same layout as polylines; every part becomes a ring
                    // of one WKB Polygon.
                    int numPolygonParts = BitConverter.ToInt32(originalFeatureBytes, 36);
                    int numPolygonPoints = BitConverter.ToInt32(originalFeatureBytes, 40);

                    // WKB polygon: a 9-byte header holding the ring count, then for each ring a
                    // 4-byte point count and 16 bytes per point. E.g. parts [0,5] with 9 points
                    // need 9 + 8 + 144 = 161 bytes.
                    featureBytes = new Byte[9 + 4 * numPolygonParts + 16 * numPolygonPoints];
                    featureBytes[0] = 1;
                    featureBytes[1] = 3;
                    Array.Copy(BitConverter.GetBytes(numPolygonParts), 0, featureBytes, 5, 4);

                    // pointsIndex walks through the source coordinates in order, across all rings.
                    int pointsIndex = 44 + numPolygonParts * 4;
                    int startIndexPolygon = 0;
                    int pos1 = 9;
                    for (int i = 0; i < numPolygonParts; i++)
                    {
                        int pointCountInPart = 0;
                        if (i < numPolygonParts - 1)
                        {
                            // Ring size is the next part's start minus this one's; in the example
                            // ring 0 holds 5 points.
                            int endIndexPart = BitConverter.ToInt32(originalFeatureBytes, 44 + ((i + 1) * 4));
                            pointCountInPart = endIndexPart - startIndexPolygon;
                            startIndexPolygon = endIndexPart;
                        }
                        else
                        {
                            // The last ring takes the rest of the points: 9 - 5 = 4 in the
                            // example.
                            pointCountInPart = numPolygonPoints - BitConverter.ToInt32(originalFeatureBytes, 44 + (i * 4));
                        }

                        Array.Copy(BitConverter.GetBytes(pointCountInPart), 0, featureBytes, pos1, 4);
                        for (int j = 0; j < pointCountInPart; j++)
                        {
                            double x = BitConverter.ToDouble(originalFeatureBytes, pointsIndex);
                            pointsIndex += 8;
                            double y = BitConverter.ToDouble(originalFeatureBytes, pointsIndex);
                            pointsIndex += 8;
                            Array.Copy(BitConverter.GetBytes(x), 0, featureBytes, pos1 + 4 + j * 16, 8);
                            Array.Copy(BitConverter.GetBytes(y), 0, featureBytes, pos1 + 4 + j * 16 + 8, 8);
                        }
                        // Moves past this ring's count and coordinates to the start of the next
                        // ring.
                        pos1 += 4 + 16 * pointCountInPart;
                    }

                    convertedFeature = new Feature(featureBytes);
                    break;

                default:
                    // Any other geometry type throws, which propagates out of every read that
                    // converts rows.
                    throw new Exception("Didn't support this shape type.");
            }

            return convertedFeature;
        }

        /// <summary>
        /// Copies vertex X and Y into point x and y, one for one.
        /// </summary>
        public static Point[] ConvertVerticesToPoints(Collection<Vertex> vertices)
        {
            Point[] points = new Point[vertices.Count];
            for (int i = 0; i < points.Count(); i++)
            {
                points[i] = new Point(vertices[i].X, vertices[i].Y);
            }
            return points;
        }

        /// <summary>
        /// Copies point x and y into vertices, in array order.
        /// </summary>
        public static Collection<Vertex> ConvertPointsToVertices(Point[] points)
        {
            Collection<Vertex> vertices = new Collection<Vertex>();
            for (int i = 0; i < points.Count(); i++)
            {
                vertices.Add(new Vertex(points[i].x, points[i].y));
            }
            return vertices;
        }

        /// <summary>
        /// Same conversion as the array overload, for any sequence of points.
        /// </summary>
        public static Collection<Vertex> ConvertPointsToVertices(IEnumerable<Point> points)
        {
            Collection<Vertex> vertices = new Collection<Vertex>();
            foreach (var item in points)
            {
                vertices.Add(new Vertex(item.x, item.y));
            }
            return vertices;
        }

        /// <summary>
        /// Builds a feature from the row's shape buffer and adds the requested columns as strings;
        /// the row must have geometry, since the shape buffer is converted first.
        /// </summary>
        public Feature ConvertRowToFeature(IEnumerable<string> returningColumnNames, Row row)
        {
            Feature feature = ConvertShapeBufferToFeature(row.GetGeometry());

            // The id is set only when a feature-id column was given to the constructor.
            if (!string.IsNullOrEmpty(featureIdColumn))
                feature.Id = GetColumnValue(row, featureIdColumn);

            // Duplicate names in the returning list make ColumnValues.Add throw.
            foreach (var columnName in returningColumnNames)
            {
                string columnValue = GetColumnValue(row, columnName);
                // Null values, from field types GetColumnValue does not handle, are left out
                // rather than stored.
                if (columnValue != null) feature.ColumnValues.Add(columnName, columnValue);
            }

            return feature;
        }

        /// <summary>
        /// Closes and uncaches one table; when that leaves its geodatabase with no cached tables,
        /// the geodatabase is closed and uncached as well.
        /// </summary>
        public static void DisposeGeodatatable(string path, string tableName)
        {
            lock (locker)
            {
                if (geodatabaseCaches.ContainsKey(path))
                {
                    var geodatabase = geodatabaseCaches[path];
                    if (geodatatableCaches.ContainsKey(geodatabase))
                    {
                        var geodatatablesDic = geodatatableCaches[geodatabase];
                        if (geodatatablesDic.ContainsKey(tableName))
                        {
                            var geodatatable = geodatatablesDic[tableName];
                            // The table is removed from the dictionary before it is closed.
                            geodatatablesDic.Remove(tableName);
                            geodatatable.Close();
                        }

                        if (geodatatablesDic.Count == 0)
                            DisposeGeodatabase(path);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the geodatabase from the cache and closes it; its entry in the table cache is
        /// left in place.
        /// </summary>
        public static void DisposeGeodatabase(string path)
        {
            if (geodatabaseCaches.ContainsKey(path))
            {
                lock (locker)
                {
                    Geodatabase geodatabase = null;
                    // TryRemove under the lock makes sure only one caller gets the handle and
                    // closes it.
                    geodatabaseCaches.TryRemove(path, out geodatabase);
                    if (geodatabase != null)
                        geodatabase.Close();
                }
            }
        }

        /// <summary>
        /// Maps a ThinkGeo type name, case-insensitively, to an Esri field type string for the
        /// column template; aliases such as float and int are accepted, and anything else throws
        /// ArgumentException.
        /// </summary>
        private static string GetEsriFieldTypeString(string typeName)
        {
            string result = "esriFieldTypeString";
            switch (typeName.ToLowerInvariant())
            {
                case "blob":
                    result = "esriFieldTypeBlob";
                    break;

                case "date":
                    result = "esriFieldTypeDate";
                    break;

                case "double":
                case "float":
                    result = "esriFieldTypeDouble";
                    break;

                case "guid":
                    result = "esriFieldTypeGUID";
                    break;

                case "geometry":
                    result = "esriFieldTypeGeometry";
                    break;

                case "globalid":
                    result = "esriFieldTypeGlobalID";
                    break;

                case "int":
                case "integer":
                    result = "esriFieldTypeInteger";
                    break;

                case "oid":
                    result = "esriFieldTypeOID";
                    break;

                case "raster":
                    result = "esriFieldTypeRaster";
                    break;

                case "single":
                    result = "esriFieldTypeSingle";
                    break;

                case "smallinteger":
                    result = "esriFieldTypeSmallInteger";
                    break;

                case "xml":
                    result = "esriFieldTypeXML";
                    break;

                case "string":
                case "character":
                    result = "esriFieldTypeString";
                    break;

                default:
                    throw new ArgumentException(typeName + " type is not supported by FileGeoDataBase");
            }

            return result;
        }

        /// <summary>
        /// Builds the XML field definition used by AddColumnName; only string, double, integer,
        /// date and blob map to their own types, and every other name, including smallinteger,
        /// becomes String.
        /// </summary>
        private string GetFieldStringByFeatureSourceColumn(FeatureSourceColumn column)
        {
            EsriField field = new EsriField();
            field.Name = column.ColumnName;
            field.Length = column.MaxLength;
            switch (column.TypeName.ToLowerInvariant())
            {
                case "string":
                    field.Type = FieldType.String;
                    break;

                case "double":
                    field.Type = FieldType.Double;
                    break;

                case "integer":
                    field.Type = FieldType.Integer;
                    break;

                case "date":
                    field.Type = FieldType.Date;
                    break;

                case "blob":
                    field.Type = FieldType.Blob;
                    break;

                default:
                    field.Type = FieldType.String;
                    break;
            }

            // The field definition is returned as the EsriField's string form, which AddField
            // takes as the field description.
            return field.ToString();
        }

        /// <summary>
        /// Returns the name of the first geometry field, or an empty string when the table has
        /// none; the feature readers use the empty result to skip conversion.
        /// </summary>
        private string GetGeometryColumn(Esri.FileGDB.FieldInfo fieldInfo)
        {
            string returnValue = string.Empty;
            for (int i = 0; i < fieldInfo.Count; i++)
            {
                if (fieldInfo.GetFieldType(i) == FieldType.Geometry)
                {
                    returnValue = fieldInfo.GetFieldName(i);
                    break;
                }
            }
            return returnValue;
        }
    }
}
