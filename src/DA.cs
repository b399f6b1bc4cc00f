/*
 * Reads versioned database object definitions and their stored text through a LINQ to SQL data
 * context, and reports each outcome as a CallState instead of throwing. Every public method wraps
 * its queries in a try block. On success it fills its out parameters and returns Success with an
 * empty message. On any exception it logs the full exception, sets its out parameters to null and
 * returns DataAccessError with the exception message. The constructor builds the context from the
 * configured connection string, and all methods share that context and the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Reflection;
using System.Data;
using log4net;

namespace DBObjectSearchLib
{
    public class DA
    {

        ILog _logger;
        DataContext _context;

        public DA()
        {
            // The logger is named after the declaring type, DA.
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // With an empty connection string the context stays null, so every later call throws
            // inside its try block and returns DataAccessError.
            if (!String.IsNullOrEmpty(AppSettings.ConnectionString))
            {
                _context = new DataContext(AppSettings.ConnectionString);
            }
        }

        /// <summary>
        /// Get distinct values of Types of Objects
        /// </summary>
        public CallState GetAllDBObjectTypes(out List<string> typesList)
        {
            try
            {
                // Upper-casing happens before Distinct, so types that differ only in case become
                // one entry; for example, "view" and "VIEW" both yield "VIEW".
                typesList = _context.GetTable<DBObjectVersion>()
                    .Select(s => s.Type.ToUpper())
                    .Distinct()
                    .ToList();
                return new CallState(CallResult.Success, String.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                typesList = null;
                return new CallState(CallResult.DataAccessError, ex.Message);
            }
        }

        /// <summary>
        /// Get records from the data base using provided criteria
        /// </summary>
        public CallState GetRecordsByFilterCriteria
            (string name,
            string schema,
            string client,
            string type,
            int verGt,
            int verLt,
            string content,
            int top,
            bool workingCopy,
            DateTime from, 
            DateTime to,
            out List<DBObjectVersion> recordsList)
        {
            try
            {

                var objContents = _context.GetTable<DBObjectVersionContent>();
                var objDefinitions = _context.GetTable<DBObjectVersion>();

                // This is an inner join, so a version with no content row is dropped. A version
                // with several content rows appears once per row until the working-copy grouping.
                var objContentsAndDefs = objDefinitions
                    .Join(objContents,
                    objDef => objDef.ID,
                    objContent => objContent.DBObjectVersionID,
                    (objDef, objContent) => new { ObjDef = objDef, ObjContent = objContent });

                // Name and schema are always matched as case-insensitive substrings, while client
                // and type are skipped when empty. The date window includes from and excludes to,
                // so a window from midnight of one day to midnight of the next keeps only that
                // day.
                var objectsFiltered = objContentsAndDefs
                    .Where(
                        w => w.ObjDef.Name.ToLower().Contains(name.ToLower()) &&
                        w.ObjDef.Schema.ToLower().Contains(schema.ToLower()) &&
                        (client == String.Empty || w.ObjDef.Client.ToLower().Contains(client.ToLower())) &&
                        (type == String.Empty || w.ObjDef.Type.ToLower().Contains(type.ToLower())) &&
                        w.ObjDef.DateModified >= from &&
                        w.ObjDef.DateModified < to);

                // A bound of 0 or less turns that bound off. Both bounds compare against ID
                // inclusively, so verGt 10 and verLt 20 keep IDs 10 through 20.
                if (verGt > 0) objectsFiltered = objectsFiltered.Where(w => w.ObjDef.ID >= verGt);
                if (verLt > 0) objectsFiltered = objectsFiltered.Where(w => w.ObjDef.ID <= verLt);
                // The content filter is added only when text is given, because it searches the
                // joined content column.
                if (!String.IsNullOrEmpty(content)) objectsFiltered = objectsFiltered.Where(w => w.ObjContent.Content.ToLower().Contains(content.ToLower()));

                var objectDefs = objectsFiltered
                    .Select(s => s.ObjDef)
                    .OrderByDescending(o => o.ID);

                // Runs the query and loads every match into memory; the working-copy branch groups
                // this full list before applying top.
                recordsList = objectDefs.ToList();

                // With IDs 9 (dbo.A), 7 (dbo.B) and 5 (dbo.A) and top 1, the groups yield 9 and 7,
                // and Take keeps only 9.
                if (workingCopy)
                {
                    // Keeps the highest ID for each schema and name. Groups come out in order of
                    // first appearance, and that input is sorted by descending ID, so the newest
                    // objects stay first before Take.
                    recordsList = recordsList
                        .GroupBy(g => new { g.Schema, g.Name })
                        .Select(s => s.OrderByDescending(o => o.ID).First())
                        .Take(top)
                        .ToList();
                }
                else
                {
                    // Adds Take to the ordered query, so the database applies the row limit; top 0
                    // gives an empty list.
                    recordsList = objectDefs.Take(top).ToList();
                }

                return new CallState(CallResult.Success, String.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                recordsList = null;
                return new CallState(CallResult.DataAccessError, ex.Message);
            }
        }

        /// <summary>
        /// Get object revision by specified ID. ID corresponds to primary key field
        /// in the versions table (ID property of DBObjectVersion entity).
        /// </summary>
        public CallState GetObjectRevByID(int revID, out DBObjectVersion entity, out DBObjectVersionContent entityContent)
        {
            try
            {
                // The two lookups are independent. An unknown ID returns Success with both outputs
                // null, and a version without content returns null content.
                entity = _context.GetTable<DBObjectVersion>().FirstOrDefault(f => f.ID == revID);
                entityContent = _context.GetTable<DBObjectVersionContent>().FirstOrDefault(f => f.DBObjectVersionID == revID);
                return new CallState(CallResult.Success, String.Empty);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat(ex.ToString());
                entity = null;
                entityContent = null;
                return new CallState(CallResult.DataAccessError, ex.Message);
            }
        }

        /// <summary>
        /// Returns last (current) version of object that matches the given type, schema and name. 
        /// </summary>
        public CallState GetLatestObjectRevByTypeSchemaAndName(string type, string schema, string name, out DBObjectVersion entity)
        {
            try
            {
                // Type, schema and name must match in full, ignoring case. The highest ID wins,
                // and no match returns Success with a null entity.
                entity = _context.GetTable<DBObjectVersion>()
                    .Where(
                        f => f.Type.ToLower() == type.ToLower() &&
                        f.Schema.ToLower() == schema.ToLower() &&
                        f.Name.ToLower() == name.ToLower())
                    .OrderByDescending(o => o.ID)
                    .Take(1)
                    .FirstOrDefault();

                return new CallState(CallResult.Success, String.Empty);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat(ex.ToString());
                entity = null;

                return new CallState(CallResult.DataAccessError, ex.Message);
            }
        }

        /// <summary>
        /// Returns previous object version for the given object revison ID.
        /// </summary>
        public CallState GetPrevObjectRevByID(int revID, out DBObjectVersion entity, out DBObjectVersionContent entityContent)
        {
            try
            {
                var orig = _context.GetTable<DBObjectVersion>().FirstOrDefault(f => f.ID == revID);

                // Matches on type, schema and name. It takes the nearest lower ID.
                var prevEntity = _context.GetTable<DBObjectVersion>()
                    .Where(
                        f => f.Type == orig.Type &&
                        f.Schema == orig.Schema &&
                        f.Name == orig.Name &&
                        f.ID < revID)
                    .OrderByDescending(o => o.ID)
                    .Take(1)
                    .FirstOrDefault();

                // A revID that does not exist fails on orig above and is reported as
                // DataAccessError; a first revision has no earlier version and gets NoPrevRev.
                if (prevEntity == null)
                {
                    entity = null;
                    entityContent = null;
                    return new CallState(CallResult.NoPrevRev, String.Empty);
                }

                // The content can still be null if the previous version has no content row, and
                // the call then still returns Success.
                entityContent = _context.GetTable<DBObjectVersionContent>().FirstOrDefault(f => f.DBObjectVersionID == prevEntity.ID);
                entity = prevEntity;

                return new CallState(CallResult.Success, String.Empty);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat(ex.ToString());
                entity = null;
                entityContent = null;
                return new CallState(CallResult.DataAccessError, ex.Message);
            }
        }
    }
}
