/*
 * Keeps a version record in DoctorDatabaseContext in step with
 * ApplicationProperties.ApplicationVersion(), reports whether the stored version differs, and
 * exposes the context's connection string. Each method opens and disposes its own context.
 */
using DrareTor.Database;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace DrareTor.Services
{
    public static class DatabaseOperations
    {
        public static void SetDatabaseVersion()
        {

            using (var cxt = new DoctorDatabaseContext())
            {
                DatabaseInforamtion _database = cxt.DatabaseInforamtion.FirstOrDefault();
                // For an empty table, the first record is inserted with the current version and
                // CutomFields set to "<C></C>".
                if (_database == null)
                {

                    DatabaseInforamtion dbInfo = new DatabaseInforamtion
                    {
                        Version = ApplicationProperties.ApplicationVersion(),
                        CutomFields = "<C></C>"
                    };
                    cxt.DatabaseInforamtion.Add(dbInfo);
                    cxt.SaveChanges();



                }
                else
                {
                    if (_database.Version == ApplicationProperties.ApplicationVersion())
                    {
                        // doing nothing.
                    }
                    else
                    {
                        // This raw SQL has no WHERE clause, so it sets Version on every row of
                        // DatabaseInforamtion, not just the one read; the version is passed as a
                        // parameter.
                        cxt.Database.ExecuteSqlCommand("update DatabaseInforamtion set Version={0}", ApplicationProperties.ApplicationVersion());
                    }
                }
            }
        }

        public static bool DoesDatabaseNeedUpdate()
        {
            using (var cxt = new DoctorDatabaseContext())
            {
                // this will check if the user navigate back to app from the image selection package, and check if the database are exist or not
                try
                {
                    // then check the database and compare between the database version and application version
                    if (cxt.DatabaseInforamtion.First().Version == ApplicationProperties.ApplicationVersion())
                    {
                        return false;
                    }
                    return true;
                }
                catch
                {
                    // Any exception counts as needing an update, including First() on an empty
                    // table or a failed query.
                    return true;
                }
            }
        }

        public static string GetFullConnectionString()
        {
            using (var cxt = new DoctorDatabaseContext())
            {
                // The context is disposed once the string is read; only the string is returned.
                return cxt.GetConnectionString();
            }
        }
    }
}
