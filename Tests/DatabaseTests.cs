/*
 * Exercises the database context on a new database file for each test. Each test opens a context
 * on a fresh path, seeds or changes rows through it and disposes it. It then checks the outcome
 * through a second context built with no arguments. Those checks rely on the parameterless context
 * reading the file that the path constructor just created, so only rows that were saved are seen.
 */
using System;
using System.IO;
using System.Linq;
using DrareTor.Database;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sharing the App collection with the other test classes makes xUnit run them one at a time
    /// rather than in parallel.
    /// </summary>
    [Collection("App")]
    public class DatabaseTests
    {
        /// <summary>
        /// A new folder per call means every test starts from a database file that does not exist
        /// yet.
        /// </summary>
        static string NewDatabasePath() => Path.Combine(TestDevice.NewFolder(), "DoctorDatabase.db");

        [Fact]
        public void NewDatabaseGetsSchemaAndTheTenDiseasesOnce()
        {
            using (var db = new DoctorDatabaseContext(NewDatabasePath()))
            {
                db.AddingCommonChronicDiseases();
                // The second call must add nothing, so the count stays at 10.
                db.AddingCommonChronicDiseases();
                Assert.Equal(10, db.CommonChronicDiseases.Count());
                // Id 10 holding IHD pins the order in which the ten rows are seeded.
                Assert.Equal("IHD", db.CommonChronicDiseases.Single(d => d.Id == 10).Diseases);
            }
            using (var db = new DoctorDatabaseContext())
                Assert.Equal(10, db.CommonChronicDiseases.Count());
        }

        [Fact]
        public void DeletingAPatientRemovesTheirRowsThroughTheTriggers()
        {
            long keptVisit;
            using (var db = new DoctorDatabaseContext(NewDatabasePath()))
            {
                db.AddingCommonChronicDiseases();
                // The raw delete below relies on these triggers to remove the child rows.
                db.CreateIndexesAndTriggers();
                var gone = new PatientInformation { Name = "Gone", Gender = 1 };
                var kept = new PatientInformation { Name = "Kept", Gender = 2 };
                db.PatientInformation.AddRange(gone, kept);
                // Saving here assigns both patients their generated Ids, which the child rows
                // below need.
                db.SaveChanges();
                foreach (var p in new[] { gone, kept })
                {
                    db.ChronicDiseases.Add(new ChronicDiseases { PatientId = p.Id, DiseaseId = 2 });
                    var visit = new Visitors { PatientId = p.Id, DateOfVisiting = DateTime.Today };
                    var operation = new Operations { PatientId = p.Id, OperationDate = DateTime.Today, SurgeonName = "S" };
                    db.Visitors.Add(visit);
                    db.Operations.Add(operation);
                    // The visit and operation are saved first so the attachments can point at
                    // their Ids.
                    db.SaveChanges();
                    db.VisitsAttachments.Add(new VisitsAttachments { VisitId = visit.Id, FileName = "a.jpg" });
                    db.OperationsAttachments.Add(new OperationsAttachments { OperationId = operation.Id, FileName = "b.jpg" });
                    db.SaveChanges();
                }
                keptVisit = db.Visitors.Single(v => v.PatientId == kept.Id).Id;
                // Switching SQLite's foreign key enforcement off for this connection also stops
                // any cascading through constraints, so only the triggers can remove the deleted
                // patient's child rows.
                db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = OFF; DELETE FROM PatientInformation WHERE Id = " + gone.Id);
            }
            using (var db = new DoctorDatabaseContext())
            {
                // Each patient had exactly one row of every kind, so one of each must remain, and
                // it must belong to the kept patient.
                Assert.Equal(1, db.ChronicDiseases.Count());
                Assert.Equal(keptVisit, db.Visitors.Single().Id);
                Assert.Equal(keptVisit, db.VisitsAttachments.Single().VisitId);
                Assert.Equal(1, db.Operations.Count());
                Assert.Equal(1, db.OperationsAttachments.Count());
            }
        }

        /// <summary>
        /// With version 38 the stored "$$$" is rewritten to the sentence; with 39 it is left as it
        /// was.
        /// </summary>
        [Theory]
        [InlineData(38, "Does not need any investigation")]
        [InlineData(39, "$$$")]
        public void UpdateDatabaseRewritesTheOldRequiredCheckUpToVersion38(long version, string expected)
        {
            using (var db = new DoctorDatabaseContext(NewDatabasePath()))
            {
                db.PatientInformation.Add(new PatientInformation { Name = "P", Gender = 1 });
                db.SaveChanges();
                db.Visitors.Add(new Visitors { PatientId = db.PatientInformation.Single().Id, RequiredCheck = "$$$" });
                db.SaveChanges();
                db.UpdateDatabase(version);
            }
            using (var db = new DoctorDatabaseContext())
                Assert.Equal(expected, db.Visitors.Single().RequiredCheck);
        }
    }
}
