/*
 * Runs the library end to end against one database. It first reads the schema status into
 * AppSettings and stops if the versioning tables are absent. Otherwise it lists the object types,
 * fetches up to 20 of the newest revisions, and renders those same records as release notes and as
 * a migration script. Each library call returns a CallState, and Succeeded decides from it whether
 * that step's output is printed.
 */
using System;
using System.Collections.Generic;

namespace DBObjectSearchLib.Example
{
    /// <summary>
    /// Checks the database whose connection string is the first argument, then prints its object
    /// types, its newest revisions and their release notes and migration script.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The connection string is required as the first argument. With no arguments, indexing
            // args throws before the database is touched.
            AppSettings.ConnectionString = args[0];
            // CheckDBStatus is what fills the AppSettings flags printed and tested just below, so
            // it must run before they are read.
            new Utilities().CheckDBStatus();
            Console.WriteLine("Tables created: {0}, trigger created: {1}, trigger enabled: {2}",
                AppSettings.IsTablesCreated, AppSettings.IsTriggerCreated, AppSettings.IsTriggerEnabled);
            if (!AppSettings.IsTablesCreated) return;

            var da = new DA();
            List<string> types;
            if (Succeeded(da.GetAllDBObjectTypes(out types))) Console.WriteLine("Object types: " + string.Join(", ", types));

            List<DBObjectVersion> records;
            // True for the working-copy flag keeps only each object's newest revision. The range
            // from 1900 to tomorrow covers every recorded change, so this asks for the 20 newest
            // revisions, one per object.
            if (!Succeeded(da.GetRecordsByFilterCriteria("", "", "", "", 0, 0, "", 20, true, new DateTime(1900, 1, 1), DateTime.Now.AddDays(1), out records))) return;
            Console.WriteLine("Newest revisions:");
            foreach (var r in records) Console.WriteLine("{0} [{1}] {2}.{3} {4} {5} {6}", r.ID, r.Type, r.Schema, r.Name, r.EventType, r.Client, r.DateModified);

            var utilities = new Utilities();
            string text;
            if (Succeeded(utilities.GenerateReleaseNotes(records, out text))) Console.WriteLine("Release notes:\n" + text);
            if (Succeeded(utilities.GenerateMigrationScript(records, out text))) Console.WriteLine("Migration script:\n" + text);
        }

        /// <summary>
        /// Prints the result and message of any failed call, so each caller only branches on the
        /// returned flag.
        /// </summary>
        static bool Succeeded(CallState state)
        {
            if (state.Result != CallResult.Success) Console.WriteLine("{0}: {1}", state.Result, state.Message);
            return state.Result == CallResult.Success;
        }
    }
}
