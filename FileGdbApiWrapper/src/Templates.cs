/*
 * Holds the two XML strings the wrapper fills by text replacement: a whole feature-class
 * definition and a single field definition. Their %...% placeholders must be replaced before the
 * text is parsed. Each root declares the xsi, xs and esri namespaces so its xsi:type attributes
 * resolve, while the child elements stay unqualified.
 */
namespace FileGdbApiWrapper
{
    /// <summary>
    /// Definition XML handed to the file geodatabase: a feature class with its OID and shape
    /// fields in geographic WGS 84, and one attribute field.
    /// </summary>
    public static class Templates
    {
        /// <summary>
        /// %Name% appears twice, in CatalogPath behind a backslash and in Name, and %ShapeType%
        /// must become an Esri shape type name. The field array holds only OBJECTID and SHAPE, so
        /// any attribute column needs its own field XML. The stub geodatabase files a definition as
        /// a feature class because a ShapeType element is present.
        /// </summary>
        public const string XmlTemplate =
            "<esri:DataElement xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:esri=\"http://www.esri.com/schemas/ArcGIS/10.1\" xsi:type=\"esri:DEFeatureClass\">" +
            "<CatalogPath>\\%Name%</CatalogPath>" +
            "<Name>%Name%</Name>" +
            "<DatasetType>esriDTFeatureClass</DatasetType>" +
            "<HasOID>true</HasOID>" +
            "<OIDFieldName>OBJECTID</OIDFieldName>" +
            "<Fields xsi:type=\"esri:Fields\"><FieldArray xsi:type=\"esri:ArrayOfField\">" +
            "<Field xsi:type=\"esri:Field\"><Name>OBJECTID</Name><Type>esriFieldTypeOID</Type><IsNullable>false</IsNullable><Length>4</Length></Field>" +
            "<Field xsi:type=\"esri:Field\"><Name>SHAPE</Name><Type>esriFieldTypeGeometry</Type><IsNullable>true</IsNullable><Length>0</Length></Field>" +
            "</FieldArray></Fields>" +
            "<FeatureType>esriFTSimple</FeatureType>" +
            "<ShapeType>%ShapeType%</ShapeType>" +
            "<ShapeFieldName>SHAPE</ShapeFieldName>" +
            "<SpatialReference xsi:type=\"esri:GeographicCoordinateSystem\">" +
            "<WKT>GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]</WKT>" +
            "<WKID>4326</WKID>" +
            "</SpatialReference>" +
            "</esri:DataElement>";

        public const string ColumnTemplate =
            "<esri:Field xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:esri=\"http://www.esri.com/schemas/ArcGIS/10.1\" xsi:type=\"esri:Field\">" +
            "<Name>%Name%</Name>" +
            "<Type>esriFieldTypeString</Type>" +
            "<IsNullable>true</IsNullable>" +
            "<Length>0</Length>" +
            "<DefaultValue xsi:type=\"xs:string\"></DefaultValue>" +
            "</esri:Field>";
    }
}
