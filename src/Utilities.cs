/*
 * Builds deployment text from captured object revisions, reads release notes back into objects,
 * exports a DataTable to a spreadsheet and records the versioning setup of the connected database.
 * GenerateMigrationScript and GenerateReleaseNotes cut a list of DBObjectVersion down to one entry
 * per schema-qualified name, then write sections in a fixed order: tables, functions, views,
 * procedures, triggers. The migration script also loads each revision's body through DA.
 * LoadReleaseNotes parses the release-notes line format and looks each object up through DA.
 * CheckDBStatus writes into the static AppSettings flags and throws on failure, while the other
 * Utilities methods return failures as CallState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using System.Data;
using OfficeOpenXml;
using System.IO;
using System.Diagnostics;
using System.Drawing;

namespace DBObjectSearchLib
{
    public class Utilities
    {
        /// <summary>
        /// Logger named after the declaring type, Utilities; the generators and LoadReleaseNotes
        /// write the full exception text here before returning ProcessingError.
        /// </summary>
        private ILog _log =
                              LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// generate a Migration Script out of a list of DBObjectVersion
        /// </summary>
        /// <param name="lstEntities">list of DBObjectVersion</param>
        /// <param name="migrationScript">generated migration script</param>
        /// <returns></returns>
        public CallState GenerateMigrationScript(List<DBObjectVersion> lstEntities, out string migrationScript)
        {
            try
            {
                // Holds one revision per non-table object plus every table entry from the input;
                // the type sections below are built from this list.
                List<DBObjectVersion> lstMigrationObjects = new List<DBObjectVersion>();

                // get latest revision of each Object; Ignore Tables
                foreach (IGrouping<string, DBObjectVersion> dbos in lstEntities.Where(w => w.Type != "TABLE").GroupBy(g => (g.Schema + "." + g.Name).ToLower()))
                {
                    // Grouping is by lower-cased schema.name, so dbo.GetTotal and DBO.gettotal are
                    // one object; with IDs 7 and 12 in that group only ID 12 is kept.
                    var latest = dbos.OrderByDescending(o => o.ID).Take(1).FirstOrDefault();
                    lstMigrationObjects.Add(latest);
                }

                //add referenced tables
                lstMigrationObjects.AddRange(lstEntities.Where(w=>w.Type == "TABLE"));

                // Out targets reused by every GetObjectRevByID call below; each call overwrites
                // them, so only tmpContent from the current iteration is read.
                DBObjectVersion tmpObject = null;
                DBObjectVersionContent tmpContent = null;

                // One DA instance serves all the revision lookups in this method.
                DA da = new DA();

                // Set for each function, view, procedure or trigger from its own event: a drop event
                // gets only its DROP guard with no body.
                bool isDropEvent = false;

                //Loop through ordered collection by Type

                var dbosByType = lstMigrationObjects.GroupBy(g => g.Type.ToUpper());

                // dbosByType is a deferred GroupBy, so each Any and FirstOrDefault below regroups
                // lstMigrationObjects; the list no longer changes, so every pass yields the same
                // groups. Types outside the five keys get no section.
                string tableString = string.Empty;

                #region TABLES
                // TABLES
                if (dbosByType.Any(a => a.Key == "TABLE"))
                {
                    // Tables were not reduced to one revision, so every table revision passed in
                    // gets its own block, and its content is written without a DROP guard or ALTER
                    // replacement.
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "TABLE"))
                    {
                        // The CallState this call returns is not checked; if tmpContent comes back
                        // null, reading Content throws and the catch reports ProcessingError for
                        // the whole script.
                        da.GetObjectRevByID(dbo.ID, out tmpObject, out tmpContent);
                        tableString += "GO\n------------------------------------------------------------------------------------------------------\n";
                        tableString += "------------------------------------------------------------------------------------------------------\n";
                        tableString += "------------------------------------------------------------------------------------------------------\n";
                        // Each block header joins name, revision ID and DateModified, e.g.
                        // Orders_42_ followed by the date text, then the stored content on its own
                        // line.
                        tableString += string.Format("----------------------------------{0}_{1}_{2}----------------------------------\n {3}\n", 
                                                     dbo.Name, dbo.ID, dbo.DateModified, tmpContent.Content);
                    }
                }
                #endregion

                #region FUNCTIONS
                //FUNCTIONS
                string functionString = string.Empty;

                if (dbosByType.Any(a => a.Key == "FUNCTION"))
                {
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "FUNCTION"))
                    {
                        // Case-insensitive substring test, so any event type containing drop
                        // matches; a null EventType throws and ends in the catch.
                        isDropEvent = dbo.EventType.ToLower().Contains("drop");

                        da.GetObjectRevByID(dbo.ID, out tmpObject, out tmpContent);
                        functionString += "GO\n------------------------------------------------------------------------------------------------------\n";
                        functionString += "------------------------------------------------------------------------------------------------------\n";
                        functionString += "------------------------------------------------------------------------------------------------------\n";
                        // The IF EXISTS guard drops schema.name first, which is why ALTER FUNCTION
                        // is rewritten to CREATE FUNCTION; Regex.Replace changes every match in
                        // the body, including any inside comments or string literals.
                        functionString += string.Format("----------------------------------{0}_{1}_{2}----------------------------------\n IF EXISTS(SELECT 1 FROM dbo.sysobjects WHERE id = object_id (N'{3}.{0}')) DROP FUNCTION {3}.{0} \n GO \n{4}\n",
                                                     dbo.Name, dbo.ID, dbo.DateModified, dbo.Schema, isDropEvent ? string.Empty : Regex.Replace(tmpContent.Content, "ALTER FUNCTION", "CREATE FUNCTION", RegexOptions.IgnoreCase));
                    }
                }
                #endregion

                #region VIEWS
                //VIEWS
                string viewString = string.Empty;

                if (dbosByType.Any(a => a.Key == "VIEW"))
                {

                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "VIEW"))
                    {
                        // Same drop test as for functions; isDropEvent is reassigned per object,
                        // so no value carries over between sections.
                        isDropEvent = dbo.EventType.ToLower().Contains("drop");
                        da.GetObjectRevByID(dbo.ID, out tmpObject, out tmpContent);
                        viewString += "GO\n------------------------------------------------------------------------------------------------------\n";
                        viewString += "------------------------------------------------------------------------------------------------------\n";
                        viewString += "------------------------------------------------------------------------------------------------------\n";
                        // Same layout as functions: guard with DROP VIEW, a GO batch separator,
                        // then the body with each ALTER VIEW turned into CREATE VIEW, or nothing
                        // for a drop event.
                        viewString += string.Format("----------------------------------{0}_{1}_{2}----------------------------------\n IF EXISTS(SELECT 1 FROM dbo.sysobjects WHERE id = object_id (N'{3}.{0}')) DROP VIEW {3}.{0} \n GO \n{4}\n", 
                                                     dbo.Name, dbo.ID, dbo.DateModified, dbo.Schema, isDropEvent ? string.Empty : Regex.Replace(tmpContent.Content, "ALTER VIEW", "CREATE VIEW", RegexOptions.IgnoreCase));
                    }
                }
                #endregion

                #region PROCEDURES
                //PROCEDURES
                string procString = string.Empty;

                if (dbosByType.Any(a => a.Key == "PROCEDURE"))
                {

                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "PROCEDURE"))
                    {
                        // The drop test again decides whether the procedure body follows its DROP
                        // guard.
                        isDropEvent = dbo.EventType.ToLower().Contains("drop");

                        da.GetObjectRevByID(dbo.ID, out tmpObject, out tmpContent);
                        procString += "GO\n------------------------------------------------------------------------------------------------------\n";
                        procString += "------------------------------------------------------------------------------------------------------\n";
                        procString += "------------------------------------------------------------------------------------------------------\n";
                        // DROP PROCEDURE guard plus body rewritten from ALTER PROCEDURE to CREATE
                        // PROCEDURE; a dropped procedure leaves only the guard and GO.
                        procString += string.Format("----------------------------------{0}_{1}_{2}----------------------------------\n IF EXISTS(SELECT 1 FROM dbo.sysobjects WHERE id = object_id (N'{3}.{0}')) DROP PROCEDURE {3}.{0} \n GO \n{4}\n",
                                                     dbo.Name, dbo.ID, dbo.DateModified, dbo.Schema, isDropEvent ? string.Empty : Regex.Replace(tmpContent.Content, "ALTER PROCEDURE", "CREATE PROCEDURE", RegexOptions.IgnoreCase));
                    }
                }
                #endregion

                #region TRIGGERS
                //TRIGGERS
                string trigString = string.Empty;

                if (dbosByType.Any(a => a.Key == "TRIGGER"))
                {
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "TRIGGER"))
                    {
                        // Same drop test for triggers.
                        isDropEvent = dbo.EventType.ToLower().Contains("drop");

                        da.GetObjectRevByID(dbo.ID, out tmpObject, out tmpContent);
                        trigString += "GO\n------------------------------------------------------------------------------------------------------\n";
                        trigString += "------------------------------------------------------------------------------------------------------\n";
                        trigString += "------------------------------------------------------------------------------------------------------\n";
                        // Trigger blocks use DROP TRIGGER and the ALTER TRIGGER to CREATE TRIGGER
                        // rewrite; they come last in the script.
                        trigString += string.Format("----------------------------------{0}_{1}_{2}----------------------------------\n IF EXISTS(SELECT 1 FROM dbo.sysobjects WHERE id = object_id (N'{3}.{0}')) DROP TRIGGER {3}.{0} \n GO \n{4}\n", 
                                                     dbo.Name, dbo.ID, dbo.DateModified, dbo.Schema, isDropEvent ? string.Empty : Regex.Replace(tmpContent.Content, "ALTER TRIGGER", "CREATE TRIGGER", RegexOptions.IgnoreCase));
                    }
                }
                #endregion

                // Sections are appended in dependency order, tables first, each under a banner
                // line; empty sections are left out, so an empty input yields an empty string with
                // Success.
                string generatedMigrationScript = string.Empty;

                if (!string.IsNullOrEmpty(tableString))
                {
                    generatedMigrationScript += "----------------------------------------------TABLES---------------------------------------------\n";
                    generatedMigrationScript += tableString + "\n";
                }

                if (!string.IsNullOrEmpty(functionString))
                {
                    generatedMigrationScript += "----------------------------------------------FUNCTIONS---------------------------------------------\n";
                    generatedMigrationScript += functionString + "\n";
                }

                if (!string.IsNullOrEmpty(viewString))
                {
                    generatedMigrationScript += "----------------------------------------------VIEWS---------------------------------------------\n";
                    generatedMigrationScript += viewString + "\n";
                }

                if (!string.IsNullOrEmpty(procString))
                {
                    generatedMigrationScript += "----------------------------------------------PROCEDURES---------------------------------------------\n";
                    generatedMigrationScript += procString + "\n";
                }

                if (!string.IsNullOrEmpty(trigString))
                {
                    generatedMigrationScript += "----------------------------------------------TRIGGERS---------------------------------------------\n";
                    generatedMigrationScript += trigString + "\n";
                }

                migrationScript = generatedMigrationScript;

                return new CallState(CallResult.Success, string.Empty);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat(ex.ToString());
                // On failure the out value is null rather than partial text, so callers must check
                // the CallState before using it.
                migrationScript = null;
                return new CallState(CallResult.ProcessingError, ex.Message);
            }
        }

        /// <summary>
        /// lists a list of DBObjectVersion
        /// </summary>
        /// <param name="lstEntities"></param>
        /// <param name="releaseNotes"></param>
        /// <returns></returns>
        public CallState GenerateReleaseNotes(List<DBObjectVersion> lstEntities, out string releaseNotes)
        {
            try
            {
                // Holds the highest-ID revision of every object, tables included.
                List<DBObjectVersion> lstIndividualObjects = new List<DBObjectVersion>();

                // Unlike the migration script, tables are grouped here too, so only the highest-ID
                // revision per lower-cased schema and name is listed.
                foreach (var dbos in lstEntities.GroupBy(g => (g.Schema + "." + g.Name).ToLower()))
                {
                    // For example, revisions 3 and 9 of dbo.Orders give one line built from
                    // revision 9.
                    var latest = dbos.OrderByDescending(o => o.ID).Take(1).FirstOrDefault();
                    lstIndividualObjects.Add(latest);
                }

                // Type keys are upper-cased here and in the lookups below, so a type stored as
                // view still lands in the VIEW section.
                var dbosByType = lstIndividualObjects.GroupBy(g => g.Type.ToUpper());

                string tableString = string.Empty;

                #region TABLES
                // TABLES
                if (dbosByType.Any(a => a.Key == "TABLE"))
                {
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "TABLE"))
                    {

                        // Produces lines such as [TABLE] dbo.Orders followed by a space and
                        // newline, the exact shape LoadReleaseNotes parses back.
                        tableString += string.Format("[{0}] {1}.{2} \n", dbo.Type.ToUpper(), dbo.Schema, dbo.Name);
                    }
                }
                #endregion

                #region FUNCTIONS
                //FUNCTIONS
                string functionString = string.Empty;

                if (dbosByType.Any(a => a.Key == "FUNCTION"))
                {
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "FUNCTION"))
                    {
                        // Same line format for functions; only Type, Schema and Name are written,
                        // no ID or date.
                        functionString += string.Format("[{0}] {1}.{2} \n", dbo.Type.ToUpper(), dbo.Schema, dbo.Name);
                    }
                }
                #endregion

                #region VIEWS
                //VIEWS
                string viewString = string.Empty;

                if (dbosByType.Any(a => a.Key == "VIEW"))
                {

                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "VIEW"))
                    {
                        // View lines, same format.
                        viewString += string.Format("[{0}] {1}.{2} \n", dbo.Type.ToUpper(), dbo.Schema, dbo.Name);
                    }
                }
                #endregion

                #region PROCEDURES
                //PROCEDURES
                string procString = string.Empty;

                if (dbosByType.Any(a => a.Key == "PROCEDURE"))
                {

                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "PROCEDURE"))
                    {
                        // Procedure lines, same format.
                        procString += string.Format("[{0}] {1}.{2} \n", dbo.Type.ToUpper(), dbo.Schema, dbo.Name);
                    }
                }
                #endregion

                #region TRIGGERS
                //TRIGGERS
                string trigString = string.Empty;

                if (dbosByType.Any(a => a.Key == "TRIGGER"))
                {
                    foreach (DBObjectVersion dbo in dbosByType.FirstOrDefault(w => w.Key == "TRIGGER"))
                    {
                        // Trigger lines, same format; types outside the five keys never reach the
                        // output.
                        trigString += string.Format("[{0}] {1}.{2} \n", dbo.Type.ToUpper(), dbo.Schema, dbo.Name);
                    }
                }
                #endregion

                // Sections are joined without banners or blank lines, in the same type order as
                // the migration script.
                string generatedReleaseNotes = string.Empty;

                if (!string.IsNullOrEmpty(tableString))
                {
                    generatedReleaseNotes += tableString;
                }

                if (!string.IsNullOrEmpty(functionString))
                {
                    generatedReleaseNotes += functionString;
                }

                if (!string.IsNullOrEmpty(viewString))
                {
                    generatedReleaseNotes += viewString;
                }

                if (!string.IsNullOrEmpty(procString))
                {
                    generatedReleaseNotes += procString;
                }

                if (!string.IsNullOrEmpty(trigString))
                {
                    generatedReleaseNotes += trigString;
                }

                releaseNotes = generatedReleaseNotes;

                return new CallState(CallResult.Success, string.Empty);
            }
            catch (Exception ex)
            {
                // Logged like the migration path; releaseNotes is set to null on failure.
                _log.ErrorFormat(ex.ToString());
                releaseNotes = null;
                return new CallState(CallResult.ProcessingError, ex.Message);
            }
        }

        /// <summary>
        /// read release notes file in string format of 
        /// [Type] [Schema].[Name]
        /// </summary>
        /// <param name="filePath">path of release notes file</param>
        /// <param name="loadedReleaseNotes">list of object found in the file</param>
        /// <returns></returns>
        public CallState LoadReleaseNotes(string filePath, out List<DBObjectVersion> loadedReleaseNotes)
        {
            try
            {
                // Created lazily at the first found object, so a file with no matches or only
                // empty lines still returns Success with a null list.
                List<DBObjectVersion> lstObjects = null;

                //read all lines in the file
                string[] allLines = System.IO.File.ReadAllLines(filePath);

                //start making sense of the file contents. The content must be in the format like [TYPE] [SCHEMA].[NAME] one on each line
                foreach (string line in allLines)
                {
                    // Only truly empty lines are skipped; a line of spaces splits into no tokens
                    // and fails the check below.
                    if (!string.IsNullOrEmpty(line))//ignore empty lines
                    {
                        // RemoveEmptyEntries drops repeated and trailing spaces, so "[FUNCTION]
                        // dbo.GetTotal " yields exactly ["[FUNCTION]", "dbo.GetTotal"].
                        string[] parts = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                        // Any line with other than two tokens, such as a name containing a space,
                        // throws and aborts the whole load rather than skipping that line.
                        if (parts != null && parts.Length > 0 && parts.Length == 2)
                        {
                            // Only the type loses its brackets; "[TABLE] [dbo].[Orders]" passes
                            // schema "[dbo]" and name "[Orders]" to the lookup with brackets kept.
                            string type = parts[0].Replace("[", "").Replace("]", "");
                            string schema = parts[1].Split('.')[0];
                            // A second token without a dot throws IndexOutOfRangeException, caught
                            // below; with more than one dot only the segment after the first is
                            // used, so a.b.c gives name b.
                            string name = parts[1].Split('.')[1];

                            //we have all the required parameters. We can now go try to find this object in the database

                            DBObjectVersion dbov;

                            // A new DA is created per line; a failed lookup or null result skips
                            // the line silently, so unknown objects are dropped without error.
                            if (new DA().GetLatestObjectRevByTypeSchemaAndName(type, schema, name, out dbov).Result == CallResult.Success && dbov != null)
                            {
                                //object found and no problems there
                                if (lstObjects == null)
                                {
                                    lstObjects = new List<DBObjectVersion>();
                                }

                                lstObjects.Add(dbov);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            throw new Exception("Could not parse line: " + line);
                        }
                    }
                }

                loadedReleaseNotes = lstObjects;

                return new CallState(CallResult.Success, string.Empty);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat(ex.ToString());
                loadedReleaseNotes = null;
                return new CallState(CallResult.ProcessingError, ex.Message);
            }
        }

        public CallState ExportToExcel(DataTable tbl)
        {
            try
            {
                // The package is disposed when the block ends, after the file has been saved.
                using (ExcelPackage pck = new ExcelPackage())
                {
                    //Create the worksheet
                    ExcelWorksheet ws = pck.Workbook.Worksheets.Add("Exported DB Objects");

                    //Load the datatable into the sheet, starting from cell A1. Print the column names on row 1
                    ws.Cells["A1"].LoadFromDataTable(tbl, true);

                    //Format the header for column 1-7
                    using (ExcelRange rng = ws.Cells["A1:G1"])
                    {
                        // The header style covers columns A to G whatever the table's column
                        // count.
                        rng.Style.Font.Bold = true;
                        rng.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;                      //Set Pattern for the background to Solid
                        rng.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(79, 129, 189));  //Set color to dark blue
                        rng.Style.Font.Color.SetColor(Color.White);
                    }

                    //Format Column 1 as numeric 
                    using (ExcelRange col = ws.Cells[2, 1, 2 + tbl.Rows.Count, 1])
                    {
                        // Thousands separators and two decimals apply only to numeric cell values
                        // in column 1; text cells keep their text.
                        col.Style.Numberformat.Format = "#,##0.00";
                        col.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                    }

                    // Ticks in the name keep repeated exports from overwriting each other, e.g.
                    // exportedDBObjects638...xlsx.
                    string file = Path.GetTempPath() + "exportedDBObjects" + DateTime.Now.Ticks + ".xlsx";

                    FileInfo fi = new FileInfo(file);
                    // The workbook is written to the temp folder before it is opened, so the file
                    // exists even if opening fails.
                    pck.SaveAs(fi);

                    // Opens the file with whatever program the system associates with .xlsx; a
                    // failure here is returned as ProcessingError although the file was already
                    // written.
                    Process.Start(file);
                } 

                return new CallState(CallResult.Success, string.Empty);
            }
            catch (Exception ex)
            {
                // Unlike the other methods, the exception is returned in the CallState without
                // being logged.
                return new CallState(CallResult.ProcessingError, ex.Message);
            }            
        }

        /// <summary>
        /// set all the boolean database status variables in AppSettings
        /// </summary>
        public void CheckDBStatus()
        {
            //check if all auxiliary tables are created
            var varCount = SqlHelper.ExecuteScalar(AppSettings.ConnectionString, @"SELECT count(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'versioning_DBObjectsVersions' OR TABLE_NAME = 'versioning_DBObjectsVersionsContent'", null);

            // Starts at -1 so a failed parse can never equal 2.
            var tablesCount = -1;

            if (varCount != null && int.TryParse(varCount.ToString(), out tablesCount))
            {
                // Exactly two matching rows means both tables exist; INFORMATION_SCHEMA.TABLES is
                // not filtered by schema, so copies in a second schema raise the count above 2 and
                // leave the flag false.
                if (tablesCount == 2)
                {
                    AppSettings.IsTablesCreated = true;
                }
                else
                {
                    AppSettings.IsTablesCreated = false;
                }
            }
            else
            {
                AppSettings.IsTablesCreated = false;
            }

            //check if the trigger is created
            varCount = SqlHelper.ExecuteScalar(AppSettings.ConnectionString, @"select 1 from sys.triggers where name = 'versioning_CaptureObjectsChanges'", null);
            // The query yields 1 when the trigger exists and null when no row matches, and null
            // sets the flag false.
            if (varCount != null && varCount.ToString() == "1")
            {
                AppSettings.IsTriggerCreated = true;
            }
            else
            {
                AppSettings.IsTriggerCreated = false;
            }

            //check if the trigger is enabled
            varCount = SqlHelper.ExecuteScalar(AppSettings.ConnectionString, @"SELECT is_disabled FROM sys.triggers WHERE name LIKE 'versioning_CaptureObjectsChanges'", null);

            // is_disabled arrives as a boxed bool; no matching trigger gives null, so a missing
            // trigger is reported as not enabled.
            if (varCount != null && ((bool)varCount == false))
            {
                AppSettings.IsTriggerEnabled = true;
            }
            else
            {
                AppSettings.IsTriggerEnabled = false;
            }
        }
    }

    public static class UtilityExtensions
    {
        /// <summary>
        /// Sorts descending by the key and keeps the first topCount items; for scores 4, 9 and 7
        /// with topCount 2 it yields 9 then 7.
        /// </summary>
        public static IEnumerable<T> Top<T>(this IEnumerable<T> target, Func<T, object> keySelector, int topCount)
        {
            return target.OrderByDescending(i => keySelector(i)).Take(topCount);
        }

        public static T MaxValue<T>(
              this IEnumerable<T> e,
              Func<T, int> valueSelector)
        {
            // A null or empty sequence throws ArgumentException rather than returning a default,
            // since no element can be chosen.
            if (e == null) throw new ArgumentException();
            using (var enumerator = e.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new ArgumentException();

                int max = valueSelector(enumerator.Current);
                T maxElem = enumerator.Current;
                int v;
                while (enumerator.MoveNext())
                {
                    v = valueSelector(enumerator.Current);
                    // The strict comparison keeps the earliest element on ties: for values 3, 5, 5
                    // the first element with 5 is returned.
                    if (max < v)
                    {
                        max = v;
                        maxElem = enumerator.Current;
                    }
                }
                return maxElem;
            }
        }
    }
}
