using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Pages;
using DrareTor.Services;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class NewPagesTests
    {
        /// <summary>
        /// A fresh device with a database holding the row App seeds, and the side-menu shell the
        /// pages open in. Returns the data folder.
        /// </summary>
        static string Start()
        {
            string folder = TestDevice.Start();
            ApplicationSettings.MainPage = new MasterDetailPage { Master = new ContentPage { Title = "Menu" }, Detail = new NavigationPage(new ContentPage()) };
            Application.Current.MainPage = ApplicationSettings.MainPage;
            return folder;
        }

        static long AddPatient(DoctorDatabaseContext db, string name)
        {
            var patient = new PatientInformation { Name = name, Gender = 1, BirthDate = new DateTime(1980, 1, 1) };
            db.PatientInformation.Add(patient);
            db.SaveChanges();
            return patient.Id;
        }

        static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
                await Task.Delay(50);
            Assert.True(done());
        }

        [Fact]
        public async Task BackupOfCreateBackupRestoresADeletedPatientAndTheirAttachment()
        {
            string folder = Start();
            long id;
            using (var db = new DoctorDatabaseContext())
                id = AddPatient(db, "Backed Up");
            Directory.CreateDirectory(Path.Combine(folder, id.ToString()));
            string attachment = Path.Combine(folder, id.ToString(), "1.jpg");
            File.WriteAllBytes(attachment, new byte[] { 1, 2, 3 });

            var page = new CreateBackup();
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            page.FindByName<Button>("CreateBackupButton").SendClicked();
            await Until(() => TestDevice.Alerts.Count == 1);
            string backupFolder = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
            string zip = Directory.GetFiles(backupFolder, "Mobile*.zip").Single();
            Assert.Contains(zip, TestDevice.Alerts[0].Message);

            using (var db = new DoctorDatabaseContext())
            {
                db.PatientInformation.Remove(db.PatientInformation.Single(x => x.Id == id));
                db.SaveChanges();
            }
            Directory.Delete(Path.Combine(folder, id.ToString()), true);

            using (var stream = File.OpenRead(zip))
                new RestoreBackupPage().UnzipFromStream(stream, folder);
            using (var db = new DoctorDatabaseContext())
                Assert.Equal("Backed Up", db.PatientInformation.Single(x => x.Id == id).Name);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(attachment));
        }

        [Fact]
        public async Task OperationsSearchFindsByOperationNameWithinTheRangeOnly()
        {
            Start();
            DateTime day = new DateTime(2024, 5, 10, 18, 30, 0);
            long inside;
            using (var db = new DoctorDatabaseContext())
            {
                long patient = AddPatient(db, "Operated");
                var operations = new[]
                {
                    new Operations { PatientId = patient, OperationName = "Appendectomy", OperationDate = day },
                    new Operations { PatientId = patient, OperationName = "Appendectomy", OperationDate = day.AddDays(-10) },
                    new Operations { PatientId = patient, OperationName = "Hernia repair", OperationDate = day },
                };
                db.Operations.AddRange(operations);
                db.SaveChanges();
                inside = operations[0].Id;
            }

            var page = new OperationsSearch();
            page.FindByName<DatePicker>("FromDate").Date = day.Date.AddDays(-1);
            page.FindByName<DatePicker>("ToDate").Date = day.Date;
            page.FindByName<Picker>("SearchByCB").SelectedIndex = 1;
            page.FindByName<Entry>("SearchInOperationsTB").Text = "APPEND";
            page.FindByName<Button>("GetOperationsBtn").SendClicked();
            var list = page.FindByName<ListView>("OperationsGridView");
            await Until(() => page.FindByName<Label>("TotalMatchesLabel").Text != null);

            var row = Assert.Single((List<GetOperationsModel>)list.ItemsSource);
            Assert.Equal(inside, row.OperationId);
            Assert.Equal("Operated", row.Name);
            Assert.StartsWith("Matches: 1 from 3", page.FindByName<Label>("TotalMatchesLabel").Text);
        }

        [Fact]
        public async Task StatisticsCountsAndSumsTheVisitsOfTheRangeOnly()
        {
            Start();
            Application.Current.Properties["NeedOperations"] = true;
            DateTime day = new DateTime(2024, 5, 10, 9, 0, 0);
            using (var db = new DoctorDatabaseContext())
            {
                long patient = AddPatient(db, "Visitor");
                db.Visitors.AddRange(
                    new Visitors { PatientId = patient, DateOfVisiting = day, Cost = 10, IsVisitFree = false },
                    new Visitors { PatientId = patient, DateOfVisiting = day.AddDays(1).AddHours(14), Cost = 5, IsVisitFree = true, IsVisitReview = true },
                    new Visitors { PatientId = patient, DateOfVisiting = day.AddDays(2), Cost = 100 },
                    new Visitors { PatientId = patient, DateOfVisiting = day.AddDays(-1), Cost = 100 });
                db.Operations.Add(new Operations { PatientId = patient, OperationDate = day.AddDays(5), Cost = 700 });
                db.SaveChanges();
            }

            var page = new Statistics();
            Assert.True(page.FindByName<StackLayout>("OperationsStack").IsVisible);
            page.FindByName<DatePicker>("FromDate").Date = day.Date.AddDays(1);
            page.FindByName<DatePicker>("ToDate").Date = day.Date;
            page.FindByName<Button>("GetStatisticsBtn").SendClicked();
            await Until(() => page.FindByName<Label>("VisitsLabel").Text != null);

            Assert.Equal("Patients: 1", page.FindByName<Label>("PatientsLabel").Text);
            Assert.Equal("Visits: 2", page.FindByName<Label>("VisitsLabel").Text);
            Assert.Equal("Free visits: 1", page.FindByName<Label>("FreeVisitsLabel").Text);
            Assert.Equal("Review visits: 1", page.FindByName<Label>("ReviewVisitsLabel").Text);
            Assert.Equal("Total cost of visits: 15", page.FindByName<Label>("VisitsCostLabel").Text);
            Assert.Equal("Operations: 0", page.FindByName<Label>("OperationsLabel").Text);
        }
    }
}
