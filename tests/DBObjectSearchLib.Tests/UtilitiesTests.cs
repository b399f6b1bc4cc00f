/*
 * Checks Utilities logic that needs no database. Release notes are built from in-memory revisions,
 * a malformed notes file is loaded, and the Top and MaxValue extensions are exercised. Revisions
 * come from Rev, so only ID, schema, name, type and event type are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DBObjectSearchLib;
using Xunit;

namespace DBObjectSearchLib.Tests
{
    public class UtilitiesTests
    {
        static DBObjectVersion Rev(int id, string schema, string name, string type)
        {
            return new DBObjectVersion { ID = id, Schema = schema, Name = name, Type = type, EventType = "CREATE_" + type.ToUpper() };
        }

        [Fact]
        public void GenerateReleaseNotesListsEachSchemaAndNameOnceAtItsHighestIDInSectionOrder()
        {
            var revisions = new List<DBObjectVersion>
            {
                Rev(1, "dbo", "uspA", "PROCEDURE"), Rev(2, "dbo", "trgA", "TRIGGER"), Rev(3, "dbo", "vwA", "VIEW"),
                Rev(4, "dbo", "USPA", "Procedure"), Rev(5, "dbo", "fnA", "FUNCTION"), Rev(6, "dbo", "Orders", "TABLE"), Rev(7, "old", "uspA", "PROCEDURE")
            };

            string notes;
            var state = new Utilities().GenerateReleaseNotes(revisions, out notes);

            Assert.Equal(CallResult.Success, state.Result);
            // Sections run TABLE, FUNCTION, VIEW, PROCEDURE, TRIGGER. Revisions 1 and 4 name the
            // same dbo object in different case and are listed once, with ID 4's spelling and its
            // type upper-cased. old.uspA stays separate.
            Assert.Equal("[TABLE] dbo.Orders \n[FUNCTION] dbo.fnA \n[VIEW] dbo.vwA \n[PROCEDURE] dbo.USPA \n[PROCEDURE] old.uspA \n[TRIGGER] dbo.trgA \n", notes);
        }

        [Fact]
        public void LoadReleaseNotesRejectsTheWholeFileOnAMalformedLine()
        {
            string file = Path.GetTempFileName();
            // The first line lacks the dot between schema and name. Rejecting it must discard the
            // valid second line as well.
            File.WriteAllText(file, "[VIEW] dbo vwA\n[TABLE] dbo.Orders\n");

            List<DBObjectVersion> loaded;
            var state = new Utilities().LoadReleaseNotes(file, out loaded);

            Assert.Equal(CallResult.ProcessingError, state.Result);
            Assert.Contains("[VIEW] dbo vwA", state.Message);
            Assert.Null(loaded);
        }

        [Fact]
        public void TopAndMaxValuePickTheLargest()
        {
            // Top returns the two largest values, largest first.
            Assert.Equal(new[] { 9, 7 }, new[] { 3, 9, 1, 7 }.Top(i => i, 2));

            var revisions = new[] { Rev(2, "a", "x", "VIEW"), Rev(5, "b", "y", "VIEW"), Rev(5, "c", "z", "VIEW") };
            // IDs 5 tie, and the first one reached (schema b) is kept. An empty sequence throws
            // ArgumentException instead of returning a default.
            Assert.Equal("b", revisions.MaxValue(r => r.ID).Schema);
            Assert.Throws<ArgumentException>(() => new DBObjectVersion[0].MaxValue(r => r.ID));
        }
    }
}
