/*
 * Part of the working replacement of the File Geodatabase API (see Geodatabase.cs): a table or
 * feature class kept as one SQLite table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Esri.FileGDB
{
    public class Table
    {
        private readonly Geodatabase geodatabase;
        private readonly string name;

        internal Table(Geodatabase geodatabase, string name)
        {
            this.geodatabase = geodatabase;
            this.name = name;
        }

        public FieldInfo FieldInformation
        {
            get { return geodatabase.GetFields(name); }
        }

        public int RowCount
        {
            get { return (int)(long)geodatabase.ExecuteScalar("SELECT COUNT(*) FROM " + Geodatabase.Quote(name)); }
        }

        public Envelope Extent
        {
            get
            {
                string shape = Geodatabase.Quote(FieldInformation.GetFieldName(FieldType.Geometry));
                var extent = geodatabase.Query("SELECT MIN(gdb_extent(" + shape + ", 0)) AS xMin, MIN(gdb_extent(" + shape + ", 1)) AS yMin, MAX(gdb_extent(" + shape + ", 2)) AS xMax, MAX(gdb_extent(" + shape + ", 3)) AS yMax FROM " + Geodatabase.Quote(name), null)[0];
                var values = new[] { "xMin", "yMin", "xMax", "yMax" }.Select(bound => extent.IsNull(bound) ? double.NaN : extent.GetDouble(bound)).ToArray();
                return new Envelope(values[0], values[1], values[2], values[3]);
            }
        }

        public void AddField(string fieldDefinition)
        {
            string column = geodatabase.AddFieldDefinition(name, XElement.Parse(fieldDefinition));
            geodatabase.Execute("ALTER TABLE " + Geodatabase.Quote(name) + " ADD COLUMN " + column);
        }

        public void DeleteField(string fieldName)
        {
            geodatabase.Execute("ALTER TABLE " + Geodatabase.Quote(name) + " DROP COLUMN " + Geodatabase.Quote(fieldName));
            geodatabase.Execute("DELETE FROM GDB_Fields WHERE TableName = $p0 AND Name = $p1", name, fieldName);
        }

        public RowCollection Search(string subfields, string whereClause, RowInstance rowInstance)
        {
            return Search(subfields, whereClause, null, rowInstance);
        }

        /// <summary>Selects the subfields (always with the OID and shape) of the rows that meet the where clause and whose shape's extent meets the envelope.</summary>
        public RowCollection Search(string subfields, string whereClause, Envelope envelope, RowInstance rowInstance)
        {
            var fields = FieldInformation;
            string columns = "*";
            if (subfields.Trim() != "*")
            {
                var names = subfields.Split(',').Select(field => field.Trim()).ToList();
                foreach (var field in new[] { fields.GetFieldName(FieldType.OID), fields.GetFieldName(FieldType.Geometry) })
                    if (field != null && !names.Contains(field, System.StringComparer.OrdinalIgnoreCase))
                        names.Add(field);
                columns = string.Join(", ", names.Select(Geodatabase.Quote));
            }

            var conditions = new List<string>();
            var values = new List<object>();
            if (!string.IsNullOrWhiteSpace(whereClause))
                conditions.Add("(" + whereClause + ")");
            if (envelope != null)
            {
                string shape = Geodatabase.Quote(fields.GetFieldName(FieldType.Geometry));
                conditions.Add("gdb_extent(" + shape + ", 2) >= $p0 AND gdb_extent(" + shape + ", 3) >= $p1 AND gdb_extent(" + shape + ", 0) <= $p2 AND gdb_extent(" + shape + ", 1) <= $p3");
                values.AddRange(new object[] { envelope.xMin, envelope.yMin, envelope.xMax, envelope.yMax });
            }

            string sql = "SELECT " + columns + " FROM " + Geodatabase.Quote(name) + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty);
            return new RowCollection(geodatabase.Query(sql, fields, values.ToArray()));
        }

        public Row CreateRowObject()
        {
            return new Row { FieldInformation = FieldInformation };
        }

        /// <summary>Inserts the row's values of this table's fields; the OID is given anew.</summary>
        public void Insert(Row row)
        {
            var names = FieldNames(FieldInformation, row);
            if (names.Count == 0)
                geodatabase.Execute("INSERT INTO " + Geodatabase.Quote(name) + " DEFAULT VALUES");
            else
                geodatabase.Execute("INSERT INTO " + Geodatabase.Quote(name) + " (" + string.Join(", ", names.Select(Geodatabase.Quote)) + ") VALUES (" + string.Join(", ", names.Select((field, i) => "$p" + i)) + ")", names.Select(field => row.Values[field]).ToArray());
        }

        public void Update(Row row)
        {
            var fields = FieldInformation;
            var names = FieldNames(fields, row);
            var values = names.Select(field => row.Values[field]).Append(row.GetOID()).ToArray();
            geodatabase.Execute("UPDATE " + Geodatabase.Quote(name) + " SET " + string.Join(", ", names.Select((field, i) => Geodatabase.Quote(field) + " = $p" + i)) + " WHERE " + Geodatabase.Quote(fields.GetFieldName(FieldType.OID)) + " = $p" + names.Count, values);
        }

        public void Delete(Row row)
        {
            geodatabase.Execute("DELETE FROM " + Geodatabase.Quote(name) + " WHERE " + Geodatabase.Quote(FieldInformation.GetFieldName(FieldType.OID)) + " = $p0", row.GetOID());
        }

        /// <summary>
        /// This is empty in this stub. In the API it switches the table into or out of load-only
        /// mode for bulk inserts.
        /// </summary>
        public void LoadOnlyMode(bool loadOnly)
        {
        }

        public void SetWriteLock()
        {
            geodatabase.Execute("BEGIN IMMEDIATE");
        }

        public void FreeWriteLock()
        {
            geodatabase.Execute("COMMIT");
        }

        /// <summary>
        /// This is empty in this stub, so the table stays usable after it is called; in the API it
        /// closes the table.
        /// </summary>
        public void Close()
        {
        }

        private static List<string> FieldNames(FieldInfo fields, Row row)
        {
            var names = new List<string>();
            for (int i = 0; i < fields.Count; i++)
                if (fields.GetFieldType(i) != FieldType.OID && row.Values.ContainsKey(fields.GetFieldName(i)))
                    names.Add(fields.GetFieldName(i));
            return names;
        }
    }
}
