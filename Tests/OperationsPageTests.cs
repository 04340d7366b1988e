/*
 * Tests for the operations page in its add and details modes. StartWithPatient also serves
 * MedicalHistoryTests: it opens the database at the device's data folder, seeds the common chronic
 * diseases, indexes and triggers, adds one patient with optional disease ids, and runs the
 * first-run settings step. The add test fills named controls and checks the Operations row that is
 * written. The delete test seeds operations with attachment rows and checks what remains
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Pages;
using DrareTor.Services;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the "App" collection so no other test changes the application or database while these
    /// run.
    /// </summary>
    [Collection("App")]
    public class OperationsPageTests
    {
        /// <summary>A fresh device with the app's database, first-run settings and one adult patient.</summary>
        internal static long StartWithPatient(bool historySaved = false, params short[] diseases)
        {
            // The context opened here is given an explicit path inside the device folder. Later
            // code opens DoctorDatabaseContext without a path and finds this patient, so the
            // default must point at the same file.
            string folder = TestDevice.Start();
            using (var db = new DoctorDatabaseContext(Path.Combine(folder, "DoctorDatabase.db")))
            {
                // The disease ids the callers pass refer to these seeded diseases, whose names the
                // history page shows.
                db.AddingCommonChronicDiseases();
                db.CreateIndexesAndTriggers();
                // MedicalHistoryChanged marks the history as already saved. Together with the
                // disease rows, it lets a test begin from a saved history.
                var patient = new PatientInformation { Name = "Mona", Gender = 2, BirthDate = new DateTime(1980, 1, 1), MedicalHistoryChanged = historySaved };
                foreach (short d in diseases)
                    patient.ChronicDiseases.Add(new ChronicDiseases { DiseaseId = d });
                db.PatientInformation.Add(patient);
                db.SaveChanges();
                // Runs after the data is saved, so the Application properties the pages read hold
                // their first-run values before any test overrides one.
                ApplicationSettings.IsRunFirstTime();
                return patient.Id;
            }
        }

        static T Find<T>(Page page, string name) where T : Element => page.FindByName<T>(name);

        [Fact]
        public void AddingAnOperationWritesItsRowAndAMissingSurgeonBlocksTheSave()
        {
            long patient = StartWithPatient();
            // Add mode starts with empty fields and a visible Save button.
            var page = new OperationsPage(patient, DisplayMode.Add);
            Application.Current.MainPage = new NavigationPage(page);
            Find<Entry>(page, "DiagnosisTB").Text = "Appendicitis";
            Find<Entry>(page, "OperationNameTB").Text = "Appendectomy";
            Find<DatePicker>(page, "OperationDateDP").Date = new DateTime(2026, 3, 2);
            Find<TimePicker>(page, "OperationTimeDP").Time = new TimeSpan(14, 30, 0);
            // Each choice is stored as its picker index minus one: SurgerySiteCB 1 gives 0,
            // SurgeryLocationCB 7 gives 6, AnesthesiaTypeCB 1 gives 0 and OperationPlaceCB 2 gives
            // 1. SurgeryTypeCB 2 is the exception and is stored as true, shown as "Emergency".
            Find<Picker>(page, "SurgeryTypeCB").SelectedIndex = 2;
            Find<Picker>(page, "SurgerySiteCB").SelectedIndex = 1;
            Find<Picker>(page, "SurgeryLocationCB").SelectedIndex = 7;
            Find<Entry>(page, "SurgeryLocationTB").Text = "Groin";
            Find<Picker>(page, "AnesthesiaTypeCB").SelectedIndex = 1;
            Find<Picker>(page, "OperationPlaceCB").SelectedIndex = 2;
            Find<Entry>(page, "OperationPlaceTB").Text = "City hospital";
            Find<Picker>(page, "HPExamCB").SelectedIndex = 1;
            Find<Entry>(page, "CostTB").Text = "150";
            var save = Find<Button>(page, "SaveAll");

            // Without a surgeon, the page shows SurgeonNameError and writes no row at all.
            save.SendClicked();
            Assert.True(Find<Label>(page, "SurgeonNameError").IsVisible);
            using (var db = new DoctorDatabaseContext())
                Assert.Empty(db.Operations);

            // SurgeonNameCB index 1 reveals a text entry, and that entry's text becomes
            // SurgeonName.
            Find<Picker>(page, "SurgeonNameCB").SelectedIndex = 1;
            Assert.True(Find<Entry>(page, "SurgeonNameTB").IsVisible);
            Find<Entry>(page, "SurgeonNameTB").Text = "Dr Adel";
            save.SendClicked();

            using (var db = new DoctorDatabaseContext())
            {
                var op = db.Operations.Single();
                Assert.Equal(patient, op.PatientId);
                Assert.Equal("Dr Adel", op.SurgeonName);
                // Fields left unset are stored as null, including the anesthesia text when only
                // the index was chosen.
                Assert.Null(op.AssistantName);
                // The date and time pickers are combined into one OperationDate.
                Assert.Equal(new DateTime(2026, 3, 2, 14, 30, 0), op.OperationDate);
                Assert.Equal(true, op.SurgeryType);
                Assert.Equal((short?)0, op.SurgerySite);
                Assert.Equal((short?)6, op.SurgeryLocationIndex);
                Assert.Equal("Groin", op.SurgeryLocationText);
                Assert.Equal((short?)0, op.AnesthesiaTypeIndex);
                Assert.Null(op.AnesthesiaTypeText);
                Assert.Equal((short?)1, op.OperationPlaceIndex);
                Assert.Equal("City hospital", op.OperationPlaceText);
                Assert.Equal("No", op.HPExam);
                // The cost text "150" is parsed into a number.
                Assert.Equal(150, op.Cost);
            }
            // After saving, the page switches to its details look: Save is hidden, a Delete
            // toolbar item appears and the value labels are shown.
            Assert.False(save.IsVisible);
            Assert.Contains(page.ToolbarItems, t => t.Text == "Delete");
            var type = Find<Label>(page, "SurgeryTypeLK");
            Assert.True(type.IsVisible);
            Assert.Equal("Emergency", type.Text);
        }

        [Fact]
        public void AnOperationsSettingTurnedOffHidesItsRow()
        {
            long patient = StartWithPatient();
            // Set after StartWithPatient so it overrides the first-run value; the page reads it
            // while being built.
            Application.Current.Properties["NeedOperationCost"] = false;
            var page = new OperationsPage(patient, DisplayMode.Add);
            // Turning one setting off hides only its own frame; the follow-up frame stays visible.
            Assert.False(Find<Frame>(page, "CostFrame").IsVisible);
            Assert.True(Find<Frame>(page, "FollowUpFrame").IsVisible);
        }

        [Fact]
        public void DeletingAnOperationRemovesItsAttachmentRowsAndShowsTheNextOne()
        {
            long patient = StartWithPatient();
            // The operation to delete has two attachment rows, while the operation to keep has
            // one.
            var gone = new Operations { PatientId = patient, Dignosis = "Gallstones", OperationName = "Cholecystectomy", OperationDate = new DateTime(2026, 1, 5) };
            gone.OperationsAttachments.Add(new OperationsAttachments { FileName = "report.pdf" });
            gone.OperationsAttachments.Add(new OperationsAttachments { FileName = "1.jpg" });
            var kept = new Operations { PatientId = patient, Dignosis = "Hernia", OperationName = "Hernioplasty", OperationDate = new DateTime(2026, 2, 5) };
            kept.OperationsAttachments.Add(new OperationsAttachments { FileName = "2.jpg" });
            string report;
            using (var db = new DoctorDatabaseContext())
            {
                db.Operations.AddRange(gone, kept);
                db.SaveChanges();
                // Only report.pdf is written to disk; neither .jpg row has a file behind it.
                Directory.CreateDirectory(Path.Combine(db.GetSavingPath(), patient.ToString()));
                File.WriteAllText(report = Path.Combine(db.GetSavingPath(), patient.ToString(), "report.pdf"), "report");
            }
            OperationsPage page;
            // The report open in another app is still read to tell it is no image.
            using (File.Open(report, FileMode.Open, FileAccess.Read, FileShare.Read))
                page = new OperationsPage(gone.Id, DisplayMode.Details);
            // The page is built while the report is held open with FileShare.Read. Any read the
            // page makes during construction must therefore ask for read access only.
            Application.Current.MainPage = new NavigationPage(page);
            Assert.Equal("Cholecystectomy", Find<Label>(page, "OperationNameLK").Text);
            // Of the deleted operation's two attachment rows, the page lists one entry.
            Assert.Single(Find<StackLayout>(page, "AttachmentsFiles").Children);

            // Answers yes in advance to the delete confirmation.
            TestDevice.Answer(true);
            ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == "Delete")).Activate();

            using (var db = new DoctorDatabaseContext())
            {
                // Deleting removes the operation together with both of its attachment rows, while
                // the kept operation and its row stay.
                Assert.Equal(kept.Id, db.Operations.Single().Id);
                Assert.Equal("2.jpg", db.OperationsAttachments.Single().FileName);
            }
            // The picker is rebuilt with only the remaining operation. It keeps its number 2 and
            // shows its date in yyyy/MM/dd form.
            Assert.Equal(new[] { "Operation 2 (2026/02/05)" }, Find<Picker>(page, "OperationsCB").Items);
            Assert.Equal("Hernioplasty", Find<Label>(page, "OperationNameLK").Text);
            // The kept operation's 2.jpg row has no file on disk, and its attachments area is
            // empty.
            Assert.Empty(Find<StackLayout>(page, "AttachmentsFiles").Children);
        }
    }
}
