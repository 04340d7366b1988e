/*
 * Gives Entity Framework Core access to a SQLite file at a given path, and sets up, seeds and
 * upgrades that database with raw SQL. The path constructor stores the path in the static
 * FixedDatabasePath before calling EnsureCreated. The parameterless constructor reads that static
 * back, so a path constructor must run first in the process. Callers then use
 * CreateIndexesAndTriggers for indexes and delete triggers, AddingCommonChronicDiseases for the
 * ten seed rows, and UpdateDatabase to bring an older file's schema and data forward.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace DrareTor.Database;


public class DoctorDatabaseContext : DbContext
{
    //we initialize nothing here but the path of the database
    readonly string DatabasePath;

    /// <summary>
    /// EF Core names each table after its DbSet property, and the raw SQL below uses those table
    /// names, so renaming a property here breaks the scripts.
    /// </summary>
    public virtual DbSet<PatientInformation> PatientInformation { get; set; }
    public virtual DbSet<CommonChronicDiseases> CommonChronicDiseases { get; set; }
    public virtual DbSet<ChronicDiseases> ChronicDiseases { get; set; }
    public virtual DbSet<Operations> Operations { get; set; }
    public virtual DbSet<OperationsAttachments> OperationsAttachments { get; set; }
    public virtual DbSet<Visitors> Visitors { get; set; }
    public virtual DbSet<VisitsAttachments> VisitsAttachments { get; set; }
    public virtual DbSet<DatabaseInforamtion> DatabaseInforamtion { get; set; }
    public virtual DbSet<ReservedCustomFields> ReservedCustomFields { get; set; }

    /// <summary>
    /// The chained assignment sets both the instance field and the shared static path before any
    /// database work, so a later parameterless context opens the same file.
    /// </summary>
    public DoctorDatabaseContext(string DatabasePath)
    {
        //assign the palth it self
        FixedDatabasePath.Path = this.DatabasePath = DatabasePath;
        // EnsureCreated builds tables only when the database does not exist yet; an existing file
        // keeps its old schema, and new columns are then added through UpdateDatabase.
        this.Database.EnsureCreated();
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run at each start without errors on objects
    /// already present. The triggers act as cascade deletes: deleting patient Id 5 removes the
    /// ChronicDiseases, Operations and Visitors rows whose PatientId is 5. Deleting a visit or an
    /// operation removes the attachments that reference it.
    /// </summary>
    public void CreateIndexesAndTriggers()
    {

        //setting up the indexies and the triggers on this script
        this.Database.ExecuteSqlCommand(@"

CREATE INDEX IF NOT EXISTS BasicIndex ON PatientInformation (
    Id DESC,
    Name,
    BirthDate,
    Gender,
    Job,
    MaritalStatus,
    Address,
    PhoneNumber,
    BloodGroup,
    Smoking,
    Alcohol,
    OtherChronic,
    DrugsAllergy,
    DrugsUsed,
    PreviousSurgery,
    HospitalVisit,
    Brestfeeding,
    Milestones,
    Vaccination,
    Contraceptive,
    Notes,
    MedicalHistoryChanged
);


CREATE INDEX IF NOT EXISTS CommonChronicIndex ON CommonChronicDiseases (
    Id,
    Diseases
);

CREATE INDEX IF NOT EXISTS PatientChronicIndex ON ChronicDiseases (
    PatientId,
    DiseaseId,
    Id
);


CREATE INDEX IF NOT EXISTS IdexForOperations ON Operations (
    Id,
    PatientId,
    SurgeonName,
    AssistantName,
    AnesthetistName,
    Dignosis,
    OperationDate,
    OperationName,
    SurgeryType,
    SurgerySite,
    SurgeryLocationIndex,
    SurgeryLocationText,
    AnesthesiaTypeIndex,
    AnesthesiaTypeText,
    OperationPlaceText,
    OperationPlaceIndex,
    HPExam,
    Notes,
    FollowUp,
    Cost
);

CREATE INDEX IF NOT EXISTS IndexOnPatientIdOnly ON Visitors (
    PatientId,
    Id,
    ChiefComplaint,
    HPI,
    OtherSystemsReview,
    SYS,
    DIA,
    PulseRate,
    BodyTemperature,
    RespiratoryRate,
    HydrationStatus,
    RequiredCheck,
    ResultOfRequiredCheck,
    Diagnosis,
    Notes,
    DateOfVisiting,
    Treatment,
    Weight,
    ReferredFrom,
    Cost
);


CREATE INDEX IF NOT EXISTS AttachmentIndex ON VisitsAttachments (
    VisitId,
    Id,
    FileName    
);

CREATE INDEX IF NOT EXISTS IndexOnReservedCustomFields ON ReservedCustomFields (
    Id,
    Name
);



CREATE TRIGGER IF NOT EXISTS DeleteChronicDiseasesTrigger
         AFTER DELETE ON PatientInformation
BEGIN
    DELETE FROM ChronicDiseases WHERE PatientId = OLD.Id;
END;


CREATE TRIGGER IF NOT EXISTS DeleteOperationsTrigger
         AFTER DELETE ON PatientInformation
BEGIN
    DELETE FROM Operations WHERE PatientId = OLD.Id;
END;


CREATE TRIGGER IF NOT EXISTS DeleteVisitTrigger
         AFTER DELETE ON PatientInformation
BEGIN
    DELETE FROM Visitors WHERE PatientId = OLD.Id;
END;

CREATE TRIGGER IF NOT EXISTS DeleteVisitsAttachmentsTrigger
         AFTER DELETE ON Visitors
BEGIN
    DELETE FROM VisitsAttachments WHERE VisitId = OLD.Id;
END;


CREATE INDEX IF NOT EXISTS OperationsAttachmentIndex ON OperationsAttachments (
    Id,
    OperationId,
    FileName    
);

CREATE TRIGGER IF NOT EXISTS OperationsAttachmentsTrigger
         AFTER DELETE ON Operations
BEGIN
    DELETE FROM OperationsAttachments WHERE OperationId = OLD.Id;
END;



");
    }

    /// <summary>
    /// Seeds the fixed list with explicit Ids 1 to 10, so seeded Ids stay the same in every
    /// database.
    /// </summary>
    public void AddingCommonChronicDiseases()
    {
        // Any count other than ten triggers a full pass. If rows 1 to 7 exist, the inserts for 1
        // to 7 fail on the primary key and are ignored, and only 8, 9 and 10 are added.
        if (CommonChronicDiseases.Count() != 10)
        {

            ///inserting here the common chronic diseases list
            ///
            try
            {
                // Each insert has its own try so that one duplicate key does not stop the
                // remaining inserts.
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (1, 'Hypertension ');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (2, 'Diabetes');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (3, 'Asthma');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (4, 'Epilepsy');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (5, 'Arthritis');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (6, 'Malignancy');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (7, 'Hepatitis');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (8, 'Dyslipidemia');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (9, 'Chronic kidney dis');");
            }
            catch
            {
            }


            try
            {
                this.Database.ExecuteSqlCommand("INSERT INTO CommonChronicDiseases (Id, Diseases) VALUES (10, 'IHD');");
            }
            catch
            {
            }

        }
    }

    //this function it should be updated every time to if a new version of the app is out and the user install it here
    //we manipulate any changes has been done from the previous version to this version
    public void UpdateDatabase(long CurrentVersion)
    {
        // Applies changes only to databases from version 38 or earlier; a newer version skips both
        // steps.
        if (CurrentVersion <= 38)
        {
            // Rows whose RequiredCheck is '$$$' get readable text instead. Rows with other values
            // are unchanged.
            this.Database.ExecuteSqlCommand("Update Visitors set RequiredCheck='Does not need any investigation' where RequiredCheck='$$$';");
            // ALTER TABLE throws if ImagingTests already exists, for example on a file created by
            // the current model. Swallowing that error lets the update run more than once.
            try
            {
                this.Database.ExecuteSqlCommand("Alter TABLE Visitors add COLUMN ImagingTests NVARCHAR;");
            }
            catch
            {
            }
        }
    }



    /// <summary>
    /// Relies on the static path set by an earlier path constructor. Tools or code that create the
    /// context this way get whatever path was stored last.
    /// </summary>
    public DoctorDatabaseContext() => DatabasePath = FixedDatabasePath.Path;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // EF calls this when the context first needs a connection, so DatabasePath must already be
        // set by either constructor.
        optionsBuilder.UseSqlite("Filename=" + DatabasePath);
    }

    //this function deletes this database
    public void DeleteDatabase()
    {
        // Removes the whole database at DatabasePath, not just its rows.
        this.Database.EnsureDeleted();
    }

    //this will return the connection string of the database
    public string GetConnectionString()
    {
        // Builds the same string that OnConfiguring passes to UseSqlite.
        return "Filename=" + DatabasePath;
    }

    public string GetDatabaseFilePath()
    {
        return DatabasePath;
    }

    public string GetSavingPath()
    {
        // Returns the directory of the database file, e.g. "/data/app/doctor.db" gives
        // "/data/app".
        return Path.GetDirectoryName(DatabasePath);
    }
}


//this class it sounds a bit messed up but it serves its purpose in showing the file path of the file in multiple places on this application
public static class FixedDatabasePath
{
    /// <summary>
    /// Process-wide value shared by every context; each call to the path constructor overwrites it.
    /// </summary>
    public static string Path { get; set; }
}
