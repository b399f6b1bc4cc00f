/*
 * Maps two tables for LINQ to SQL: version rows describing a database object, and content rows
 * holding its text. A content row links to its version through DBObjectVersionID, which matches
 * DBObjectVersion.ID.
 */
using System;
using System.Data.Linq.Mapping;

namespace DBObjectSearchLib
{
    [Table(Name = "versioning_DBObjectsVersions")]
    public class DBObjectVersion
    {
        [Column]
        public int ID { get; set; }
        [Column]
        public string Name { get; set; }
        [Column]
        public string Schema { get; set; }
        [Column]
        public string Type { get; set; }
        [Column]
        public string EventType { get; set; }
        [Column]
        public string Client { get; set; }
        [Column]
        public DateTime DateModified { get; set; }
    }

    [Table(Name = "versioning_DBObjectsVersionsContent")]
    public class DBObjectVersionContent
    {
        /// <summary>
        /// This has no Column attribute, so LINQ to SQL leaves it unmapped and loaded rows keep 0.
        /// </summary>
        public int ID { get; set; }
        [Column(Name = "DBObjectVersionsID")]
        public int DBObjectVersionID { get; set; }
        [Column(Name = "Text")]
        public string Content { get; set; }
    }
}
