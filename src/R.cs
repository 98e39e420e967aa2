/*
 * Maps XML for XmlSerializer. A root element holds a query string and a resultSet of row elements.
 * Each row carries id, deleted, revision, type, an xml string and a lastModifyNode whose null
 * attribute is read as text. Name and R map a separate r element with an id and a name holding a
 * customValue.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.SberbankPlugin
{
    [XmlRoot(ElementName = "name")]
    public class Name
    {
        [XmlElement(ElementName = "customValue")]
        public string CustomValue { get; set; }
    }

    [XmlRoot(ElementName = "r")]
    public class R
    {
        [XmlElement(ElementName = "name")]
        public Name Name { get; set; }
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }
    }


    [XmlRoot(ElementName = "resultSet")]
    public class ResultSet
    {
        /// <summary>
        /// Because the list carries XmlElement, row elements sit directly under resultSet with no
        /// extra wrapper element.
        /// </summary>
        [XmlElement(ElementName = "row")]
        public List<Row> Row { get; set; }
    }

    [XmlRoot(ElementName = "root")]
    public class Root
    {
        [XmlElement(ElementName = "query")]
        public string Query { get; set; }
        [XmlElement(ElementName = "resultSet")]
        public ResultSet ResultSet { get; set; }
    }

    [XmlRoot(ElementName = "row")]
    public class Row
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }
        [XmlElement(ElementName = "deleted")]
        public string Deleted { get; set; }
        [XmlElement(ElementName = "lastModifyNode")]
        public LastModifyNode LastModifyNode { get; set; }
        [XmlElement(ElementName = "revision")]
        public string Revision { get; set; }
        [XmlElement(ElementName = "type")]
        public string Type { get; set; }
        [XmlElement(ElementName = "xml")]
        public string Xml { get; set; }
    }

    [XmlRoot(ElementName = "lastModifyNode")]
    public class LastModifyNode
    {
        /// <summary>
        /// The attribute named null is read into the property Null as plain text, not as a boolean.
        /// </summary>
        [XmlAttribute(AttributeName = "null")]
        public string Null { get; set; }
    }

}
