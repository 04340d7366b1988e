/*
 * Tests for the medical history page. Each test starts a fresh device with one patient through
 * OperationsPageTests.StartWithPatient and sets a new MedicalHistory page as the main page. It
 * then sets named controls directly and checks both the committed database rows and the labels the
 * page shows. The helpers reach into the layout of the chronic disease list. Each row of
 * ChronicListBox is a StackLayout whose second child is the tick box, while row 10 nests a further
 * layout for the free-text "other" disease.
 */
using System.Collections.Generic;
using System.Linq;
using DrareTor.Database;
using DrareTor.Pages;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sharing the "App" collection makes xUnit run these tests one after another with the other
    /// classes in it, since all of them replace Application.Current.MainPage and the database.
    /// </summary>
    [Collection("App")]
    public class MedicalHistoryTests
    {
        static T Find<T>(Page page, string name) where T : Element => page.FindByName<T>(name);

        /// <summary>
        /// The row is a zero-based position in ChronicListBox, and the stored disease id is that
        /// row plus one. In the first test, ticking rows 1 and 9 stores ids 2 and 10. In the
        /// second, stored ids 1 and 3 come up ticked in rows 0 and 2.
        /// </summary>
        static CheckBox Box(Page page, int row) => (CheckBox)((StackLayout)Find<StackLayout>(page, "ChronicListBox").Children[row]).Children[1];

        /// <summary>
        /// Fires the view's first gesture recognizer directly, so the cast throws unless that
        /// recognizer is a TapGestureRecognizer.
        /// </summary>
        static void Tap(View view) => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);

        /// <summary>The Save or Cancel button of the edit row put under a label.</summary>
        static Button RowButton(Label label, string text) =>
            ((StackLayout)((StackLayout)label.Parent).Children.Last()).Children.OfType<Button>().Single(b => b.Text == text);

        /// <summary>
        /// Opens a new context so it sees only what the page committed. It returns every patient's
        /// disease ids sorted, which is one patient's list here because each test adds only one.
        /// </summary>
        static List<short> StoredDiseases()
        {
            using (var db = new DoctorDatabaseContext())
                return db.ChronicDiseases.Select(x => x.DiseaseId).OrderBy(x => x).ToList();
        }

        [Fact]
        public void SavingAFirstHistoryStoresTheFieldsAndTheTickedDiseases()
        {
            // The history is not yet marked as saved and there are no diseases, so the page opens
            // ready for a first entry.
            long patient = OperationsPageTests.StartWithPatient();
            var page = new MedicalHistory(patient);
            Application.Current.MainPage = page;
            Box(page, 1).IsChecked = true;
            Box(page, 9).IsChecked = true;
            // Row 10 is built differently: its first child is a nested layout, and tapping that
            // layout's first child reveals the ChronicTB entry.
            var otherRow = (StackLayout)((StackLayout)Find<StackLayout>(page, "ChronicListBox").Children[10]).Children[0];
            Tap(otherRow.Children[0]);
            Assert.True(Find<Entry>(page, "ChronicTB").IsVisible);
            Find<Entry>(page, "HospitalTB").Text = "Pneumonia 2019";
            // Blood group index 6 is stored as 6 and later shown as "O+"; alcohol index 1 is
            // stored as true.
            Find<Picker>(page, "BloodGroupCB").SelectedIndex = 6;
            Find<Picker>(page, "AlcoholCB").SelectedIndex = 1;
            var save = Find<Button>(page, "SaveAll");

            // Saving with the "other" row chosen but ChronicTB empty must show ChronicError.
            // MedicalHistoryChanged stays false, so nothing was written.
            save.SendClicked();
            Assert.True(Find<Label>(page, "ChronicError").IsVisible);
            using (var db = new DoctorDatabaseContext())
                Assert.False(db.PatientInformation.Single().MedicalHistoryChanged);

            // Once the other disease has a name, the same button saves everything.
            Find<Entry>(page, "ChronicTB").Text = "Gout";
            save.SendClicked();

            using (var db = new DoctorDatabaseContext())
            {
                var info = db.PatientInformation.Single();
                Assert.True(info.MedicalHistoryChanged);
                Assert.Equal("Pneumonia 2019", info.HospitalVisit);
                // Fields the test never touched are stored as null rather than as empty or default
                // values.
                Assert.Null(info.PreviousSurgery);
                Assert.Equal((short?)6, info.BloodGroup);
                Assert.Equal(true, info.Alcohol);
                Assert.Null(info.Smoking);
                Assert.Equal("Gout", info.OtherChronic);
            }
            Assert.Equal(new short[] { 2, 10 }, StoredDiseases());
            // The label lists the ticked diseases by name in id order, then the other text, joined
            // with newlines.
            Assert.Equal("Diabetes\nIHD\nGout", Find<Label>(page, "ChronicLK").Text);
            Assert.Equal("O+", Find<Label>(page, "BloodGroupLK").Text);
            Assert.False(save.IsVisible);
        }

        [Fact]
        public void EditingTheChronicListReplacesTheStoredDiseases()
        {
            // The history is already marked as saved with diseases 1 and 3, so the page opens
            // showing the filled label rather than the list.
            long patient = OperationsPageTests.StartWithPatient(true, 1, 3);
            var page = new MedicalHistory(patient);
            Application.Current.MainPage = page;
            var chronic = Find<Label>(page, "ChronicLK");
            Assert.Equal("Hypertension\nAsthma", chronic.Text);

            // Tapping the label opens the list with the stored diseases ticked.
            Tap(chronic);
            Assert.True(Box(page, 0).IsChecked && Box(page, 2).IsChecked);
            Box(page, 4).IsChecked = true;
            CheckBox other = (CheckBox)((StackLayout)((StackLayout)Find<StackLayout>(page, "ChronicListBox").Children[10]).Children[0]).Children[1];
            other.IsChecked = true;
            // Cancel throws away unsaved ticks: after the list is reopened, row 4 and the other
            // box are clear again.
            RowButton(chronic, "Cancel").SendClicked();
            Tap(chronic);
            Assert.False(Box(page, 4).IsChecked);
            Assert.False(other.IsChecked);

            Box(page, 0).IsChecked = false;
            Box(page, 1).IsChecked = true;
            // Save replaces the stored set rather than adding to it. Unticking 1, ticking 2 and
            // keeping 3 leaves {2, 3}, and the list closes.
            RowButton(chronic, "Save").SendClicked();

            Assert.Equal(new short[] { 2, 3 }, StoredDiseases());
            Assert.Equal("Diabetes\nAsthma", chronic.Text);
            Assert.False(Find<StackLayout>(page, "ChronicListBox").IsVisible);
        }
    }
}
