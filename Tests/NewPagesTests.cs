/*
 * Tests for the backup, operations search, custom field list and statistics pages. Every test
 * starts through Start, which gives a fresh seeded device inside a MasterDetailPage shell so pages
 * pushed onto its Detail navigation can open further pages. Data is seeded straight through
 * DoctorDatabaseContext, and each page is driven through its named controls. Asynchronous page
 * work is awaited with TestDevice.UntilAsync, which polls a condition such as a button becoming
 * enabled again or an alert appearing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Pages;
using DrareTor.Services;
using DrareTor.SettingsPages;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The shared "App" collection keeps these tests from running alongside others that replace the
    /// application's main page and database.
    /// </summary>
    [Collection("App")]
    public class NewPagesTests
    {
        /// <summary>
        /// A fresh device (the App seeds its database), in the side-menu shell the pages open in.
        /// Returns the data folder.
        /// </summary>
        static string Start()
        {
            string folder = TestDevice.Start();
            // Pages navigate through ApplicationSettings.MainPage.Detail, so the shell kept there
            // must be the very object shown as the application's main page.
            ApplicationSettings.MainPage = new MasterDetailPage { Master = new ContentPage { Title = "Menu" }, Detail = new NavigationPage(new ContentPage()) };
            Application.Current.MainPage = ApplicationSettings.MainPage;
            return folder;
        }

        [Fact]
        public async Task BackupOfCreateBackupRestoresADeletedPatientAndTheirAttachment()
        {
            string folder = Start();
            long id;
            using (var db = new DoctorDatabaseContext())
                id = TestDevice.AddPatient(db, "Backed Up", 1, new DateTime(1980, 1, 1)).Id;
            // Attachments live in a folder named after the patient's id under the data folder, and
            // the backup has to carry that folder as well as the database.
            Directory.CreateDirectory(Path.Combine(folder, id.ToString()));
            string attachment = Path.Combine(folder, id.ToString(), "1.jpg");
            File.WriteAllBytes(attachment, new byte[] { 1, 2, 3 });

            var page = new CreateBackup();
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            page.FindByName<Button>("CreateBackupButton").SendClicked();
            // The backup finishes with exactly one alert, whose message must contain the zip's
            // full path.
            await TestDevice.UntilAsync(() => TestDevice.Alerts.Count == 1);
            string backupFolder = DependencyService.Get<ISaveAndLoad>().GetSavingPath();
            // Single asserts that exactly one backup zip whose name begins with "Mobile" was
            // written to the saving path.
            string zip = Directory.GetFiles(backupFolder, "Mobile*.zip").Single();
            Assert.Contains(zip, TestDevice.Alerts[0].Message);

            using (var db = new DoctorDatabaseContext())
            {
                // Both the patient row and the attachment folder are deleted, so the restore has
                // to bring back each of them.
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
            // The 18:30 time matters: ToDate is set to the bare date, so finding this operation
            // shows that the whole last day is searched, not just up to its midnight.
            DateTime day = new DateTime(2024, 5, 10, 18, 30, 0);
            long inside;
            using (var db = new DoctorDatabaseContext())
            {
                long patient = TestDevice.AddPatient(db, "Operated", 1, new DateTime(1980, 1, 1)).Id;
                var operations = new[]
                {
                    new Operations { PatientId = patient, OperationName = "Appendectomy", OperationDate = day.AddDays(-10) },
                    new Operations { PatientId = patient, OperationName = "Hernia repair", OperationDate = day },
                    new Operations { PatientId = patient, OperationName = "Appendectomy", OperationDate = day },
                };
                // Saving after each Add gives the rows ids in array order. The wanted operation is
                // therefore the patient's third, which is why index 2 is expected in the details
                // picker later.
                foreach (var operation in operations)
                {
                    db.Operations.Add(operation);
                    db.SaveChanges();
                }
                // operations[2] is the only one that should match: the first is ten days early and
                // the second has another name.
                inside = operations[2].Id;
            }

            var page = new OperationsSearch();
            page.FindByName<DatePicker>("FromDate").Date = day.Date.AddDays(-1);
            page.FindByName<DatePicker>("ToDate").Date = day.Date;
            // SearchByCB index 1 searches operation names, and "APPEND" finding "Appendectomy"
            // shows the match ignores case and accepts part of a name.
            page.FindByName<Picker>("SearchByCB").SelectedIndex = 1;
            page.FindByName<Entry>("SearchInOperationsTB").Text = "APPEND";
            page.FindByName<Button>("GetOperationsBtn").SendClicked();
            var list = page.FindByName<ListView>("OperationsGridView");
            // The search button is disabled while a search runs, so waiting for it to be enabled
            // again waits for the results.
            await TestDevice.UntilAsync(() => page.FindByName<Button>("GetOperationsBtn").IsEnabled);

            var row = Assert.Single((List<GetOperationsModel>)list.ItemsSource);
            Assert.Equal(inside, row.OperationId);
            Assert.Equal("Operated", row.Name);
            // The summary text begins with the number of matches and then a total of 3.
            Assert.StartsWith("Matches: 1 from 3", page.FindByName<Label>("TotalMatchesLabel").Text);

            // Tapping the row opens the operation's details.
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            // The result row is bound to a cell built from the list's ItemTemplate, and the tap is
            // sent to that cell's first recognizer, exactly as a tapped row would fire it.
            var cell = (ViewCell)list.ItemTemplate.CreateContent();
            cell.BindingContext = row;
            ((TapGestureRecognizer)cell.View.GestureRecognizers[0]).SendTapped(cell.View);
            await TestDevice.UntilAsync(() => TestDevice.CurrentPage is OperationsPage);
            Assert.Equal("Operation Details of Operated", TestDevice.CurrentPage.Title);
            // The details page opens with the tapped operation selected, which is the patient's
            // third at index 2.
            Assert.Equal(2, TestDevice.CurrentPage.FindByName<Picker>("OperationsCB").SelectedIndex);
        }

        [Fact]
        public async Task DeletingACustomFieldRemovesItFromTheDefinitionAndKeepsItsNameReserved()
        {
            Start();
            using (var db = new DoctorDatabaseContext())
            {
                // The custom field definitions are stored as XML. Each top element is a field or a
                // group, with its label in Name, a Type attribute, and menu choices as
                // newline-separated text. A group such as Vitals holds child fields.
                db.DatabaseInforamtion.First().CutomFields = "<C><BloodTest Name=\"Blood Test\" Type=\"4\">A\nB</BloodTest><Vitals Name=\"Vitals\" Shown=\"\"><Pulse Name=\"Pulse\" Type=\"0\" /><Mood Name=\"Mood\" Type=\"3\">Good\nBad</Mood></Vitals></C>";
                // Both element names are reserved before the test starts. Deleting a field must
                // leave its reservation row in place.
                db.ReservedCustomFields.AddRange(new ReservedCustomFields { Name = "BloodTest" }, new ReservedCustomFields { Name = "Vitals" });
                db.SaveChanges();
            }

            var page = new DisplayCustomFields();
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            var list = page.FindByName<ListView>("CustomFieldsList");
            var rows = list.ItemsSource.Cast<DisplayCustomFields.CustomFieldInfo>().ToList();
            Assert.Equal(new[] { "Blood Test", "Vitals" }, rows.Select(x => x.Name));
            Assert.Equal(new[] { "Type: Menu", "Pulse (Integer), Mood (Menu)" }, rows.Select(x => x.Details));
            // Only Vitals carries a Shown attribute, even an empty one, and only Vitals is listed
            // as shown.
            Assert.Equal(new[] { false, true }, rows.Select(x => x.Shown));

            // The Delete button of Blood Test's row, as the list's template builds it.
            var cell = (ViewCell)list.ItemTemplate.CreateContent();
            cell.BindingContext = rows[0];
            // Answers yes in advance to the confirmation that Delete asks for.
            TestDevice.Answer(true);
            // The Delete button sits in the last StackLayout among the cell view's logical
            // children, and exactly one button there has that text.
            cell.View.LogicalChildren.OfType<StackLayout>().Last().Children.OfType<Button>().Single(x => x.Text == "Delete").SendClicked();
            // Deletion runs asynchronously, so the test waits until the list has shrunk to one
            // row.
            await TestDevice.UntilAsync(() => list.ItemsSource.Cast<object>().Count() == 1);

            using (var db = new DoctorDatabaseContext())
            {
                // The stored XML must keep the Vitals element alone, and the reserved names still
                // number two.
                Assert.Equal(new[] { "Vitals" }, XElement.Parse(db.DatabaseInforamtion.First().CutomFields).Elements().Select(x => x.Name.LocalName));
                Assert.Equal(2, db.ReservedCustomFields.Count());
            }
            Assert.Equal("Vitals", list.ItemsSource.Cast<DisplayCustomFields.CustomFieldInfo>().Single().Name);
        }

        [Fact]
        public async Task StatisticsCountsAndSumsTheVisitsOfTheRangeOnly()
        {
            Start();
            // Turning on NeedOperations before the page is built makes its operations section
            // visible, as the next assertion checks.
            Application.Current.Properties["NeedOperations"] = true;
            DateTime day = new DateTime(2024, 5, 10, 9, 0, 0);
            using (var db = new DoctorDatabaseContext())
            {
                long patient = TestDevice.AddPatient(db, "Visitor", 1, new DateTime(1980, 1, 1)).Id;
                // The visits fall on day at 09:00 costing 10, day+1 at 23:00 costing 5 (free and a
                // review), day+2 costing 100 and day−1 costing 100. The operation falls on day+5.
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
            // FromDate is later than ToDate here. The expected counts of 2 visits costing 10+5=15
            // show that the page takes the two dates as a range either way round and includes the
            // whole of both days, down to the 23:00 visit. The visits on day−1 and day+2 and the
            // operation on day+5 fall outside it.
            page.FindByName<DatePicker>("FromDate").Date = day.Date.AddDays(1);
            page.FindByName<DatePicker>("ToDate").Date = day.Date;
            page.FindByName<Button>("GetStatisticsBtn").SendClicked();
            await TestDevice.UntilAsync(() => page.FindByName<Button>("GetStatisticsBtn").IsEnabled);

            Assert.Equal("Patients: 1", page.FindByName<Label>("PatientsLabel").Text);
            Assert.Equal("Visits: 2", page.FindByName<Label>("VisitsLabel").Text);
            Assert.Equal("Free visits: 1", page.FindByName<Label>("FreeVisitsLabel").Text);
            Assert.Equal("Review visits: 1", page.FindByName<Label>("ReviewVisitsLabel").Text);
            Assert.Equal("Total cost of visits: 15", page.FindByName<Label>("VisitsCostLabel").Text);
            Assert.Equal("Operations: 0", page.FindByName<Label>("OperationsLabel").Text);
            Assert.Equal("Total cost of operations: 0", page.FindByName<Label>("OperationsCostLabel").Text);
        }
    }
}
