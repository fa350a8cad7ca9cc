/*
 * Builds one field's XML: %Name% is replaced in ColumnTemplate's text before parsing, then Type
 * and Length are overwritten and the element is returned unindented.
 */
using Esri.FileGDB;
using System.Xml.Linq;

namespace FileGdbApiWrapper
{
    /// <summary>
    /// One attribute field, written as the field-definition XML of Templates.ColumnTemplate.
    /// </summary>
    public class EsriField
    {
        public string Name { get; set; }

        public int Length { get; set; }

        public FieldType Type { get; set; }

        public override string ToString()
        {
            var field = XElement.Parse(Templates.ColumnTemplate.Replace("%Name%", Name));
            // FieldType.Date becomes esriFieldTypeDate.
            field.Element("Type").Value = "esriFieldType" + Type;
            field.Element("Length").Value = Length.ToString();
            return field.ToString(SaveOptions.DisableFormatting);
        }
    }
}
