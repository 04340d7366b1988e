// The side menu's jobs behind the licence check, each from the start at SplashScreenActivity on an
// activated device: Application Settings, the field settings, Custom Fields with the visit page,
// and the searches.
using System;
using System.Collections.Generic;
using System.Linq;
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Pages;
using DrareTor.Services;
using Launcher;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, never side by side; all of these tests
    /// share the static Application.Current and StandInPlatform state, so they must not overlap.
    /// </summary>
    [Collection("App")]
    public class SettingsAndSearchTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own Screen
        /// helper.
        /// </summary>
        readonly Screen screen = new Screen();

        /// <summary>Waits for the main page to be back on top and closes the menu the settings pages reopen.</summary>
        static void Home()
        {
            // A count of 1 means only the root page is left on the detail's navigation stack; the
            // steps that follow look controls up by name on the current page, so they need the
            // main page back first.
            TestDevice.Until(() => ApplicationSettings.MainPage.Detail.Navigation.NavigationStack.Count == 1);
            ApplicationSettings.MainPage.IsPresented = false;
        }

        /// <summary>
        /// Looks the name up in the current page's name scope and casts the result; a wrong type
        /// throws InvalidCastException, and a missing name yields null, which fails where it is
        /// used.
        /// </summary>
        static T Named<T>(string name) where T : Element => (T)TestDevice.CurrentPage.FindByName(name);

        /// <summary>
        /// Pre-order walk over logical children with the element itself first; used where controls
        /// are reached by type and position rather than by name.
        /// </summary>
        static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        /// <summary>
        /// Popups are kept in the order they were raised, so this gives the buttons of the most
        /// recent action sheet.
        /// </summary>
        static string[] LastActionSheet() => TestDevice.ActionSheets.Last().Buttons.ToArray();

        [Fact]
        public void ApplicationSettingsAreSavedAndTakeEffect()
        {
            // Forty years and three months back makes the full age differ from the plain age,
            // which is checked further down.
            DateTime birth = DateTime.Today.AddYears(-40).AddMonths(-3);
            TestDevice.LaunchActivated(db =>
            {
                long id = TestDevice.AddPatient(db, "Omar Said", 1, birth).Id;
                db.Visitors.Add(new Visitors { PatientId = id, DateOfVisiting = new DateTime(2024, 5, 10), Diagnosis = "Flu" });
                db.Operations.Add(new Operations { PatientId = id, OperationDate = new DateTime(2024, 5, 11), OperationName = "Appendectomy" });
            });
            TestDevice.OpenFromMenu("Application Settings");
            // The Activated properties carry the free-version DoctorName, so the page opens with
            // that stored value.
            Assert.Equal("Doctor Name", Named<Entry>("NameTB").Text);
            screen.Type("NameTB", "Dr Lina Haddad");
            // Both boxes are toggled by their labels; the saved values (NeedOperations false,
            // NeedFullAge true) show that the surgeon box starts checked and the full-age box
            // unchecked.
            screen.Tap("Are you surgeon?");
            screen.Tap("Do you want to display full age?");
            // The picker's display text "day/month/year" is stored as the format string
            // "dd/MM/yyyy".
            screen.Pick("DateFormatCB", "day/month/year");
            screen.Type("BroadcastPortTB", "12000");
            // "90x" is not a number; afterwards the connection port reads 9010 and not anything
            // taken from this text.
            screen.Type("ConnectionPortTB", "90x");
            screen.Tap("SaveAll");
            Home();

            var properties = Application.Current.Properties;
            Assert.Equal(("Dr Lina Haddad", "dd/MM/yyyy", false, true), (properties["DoctorName"], properties["DateFormat"], properties["NeedOperations"], properties["NeedFullAge"]));
            Assert.Equal((12000, 9010), (ApplicationProperties.BroadcastPort(), ApplicationProperties.ConnectionPort()));
            TestDevice.OpenFromMenu("Application Settings");
            // Reopening the page must show the saved values: the picker by its display text and
            // the ports as entry text.
            Assert.Equal(new object[] { "Dr Lina Haddad", false, true, "day/month/year", "12000", "9010" }, new object[] { Named<Entry>("NameTB").Text,
                Named<CheckBox>("NeedOperationsCheckBox").IsChecked, Named<CheckBox>("NeedFullAgeCheckBox").IsChecked, Named<Picker>("DateFormatCB").SelectedItem,
                Named<Entry>("BroadcastPortTB").Text, Named<Entry>("ConnectionPortTB").Text });
            Screen.Back();
            Home();

            // Full age on the main page; no operation entries in the patient's menu.
            string fullAge = TimeServices.GetDateAsFullAge(birth);
            // Guard: the rest of the test proves nothing if both formats give the same text for
            // this birth date.
            Assert.NotEqual(TimeServices.GetDateAsAge(birth), fullAge);
            Assert.Equal(fullAge, ((List<PatientBasicInfo>)Named<ListView>("PatientsGridView").ItemsSource).Single().BirthDateString);
            screen.Tap("Omar Said");
            // With operations switched off, the patient's sheet has no operation entries.
            Assert.Equal(new[] { "Edit", "Open Medical History", "Add Visit", "Open Previous Visits", "Delete" }, LastActionSheet());

            // Date format and full age in the visits search.
            TestDevice.OpenFromMenu("Search in visits");
            // Only the start date is set; ToDate keeps the page's own value, which must reach 10
            // May 2024 for the row to appear.
            screen.SetDate("FromDate", "2024-05-01");
            screen.Tap("GetVisitsBtn");
            // The button is disabled while a search runs, so being enabled again marks the results
            // as ready.
            TestDevice.Until(() => Named<Button>("GetVisitsBtn").IsEnabled);
            var row = Assert.Single((List<GetVisitsModel>)Named<ListView>("VisitsGridView").ItemsSource);
            // 10 May 2024 in dd/MM/yyyy gives "10/05/2024"; the birth column here also uses the
            // full age.
            Assert.Equal(("10/05/2024", fullAge), (row.DateOfVisiting, row.BirthDateString));
            Screen.Back();
            Home();

            // No "Add Operation" after adding a patient.
            screen.Tap("AddPatientBtn");
            screen.Type("PatientName", "Sara Omar");
            screen.Type("AgeTB", "30");
            screen.Pick("Gender", "Female");
            screen.Tap("AddOrSavePatientBtn");
            Home();
            Assert.Equal(new[] { "Open Medical History", "Add Visit" }, LastActionSheet());
        }

        [Fact]
        public void FieldsSwitchedOffInTheSettingsAreHiddenOnThePatientPages()
        {
            long id = 0;
            TestDevice.LaunchActivated(db => id = TestDevice.AddPatient(db, "Omar Said", 1, new DateTime(1980, 1, 1)).Id);
            // Each pair is a settings page's menu row and the label of the field switched off on
            // it; each page is saved and left before the next one opens.
            foreach (var (menuRow, field) in new[] { ("Medical History Settings", "Previous admission to hospital"), ("Visits Settings", "Pulse rate"), ("Operations Settings", "Name of assistant") })
            {
                TestDevice.OpenFromMenu(menuRow);
                screen.Tap(field);
                screen.Tap("SaveAll");
                Home();
            }
            Assert.False(ApplicationProperties.IsPropertyChecked("NeedHospital") || ApplicationProperties.IsPropertyChecked("NeedPulseRate") || ApplicationProperties.IsPropertyChecked("NeedAssistantName"));

            // Each triple is the patient-sheet option, the frame that must now be hidden and a
            // frame on the same page that must stay visible as a control case.
            foreach (var (option, hidden, shown) in new[] { ("Open Medical History", "HospitalFrame", "SurgeryFrame"), ("Add Visit", "PulseRateFrame", "TemperatureFrame"), ("Add Operation", "AssistantNameFrame", "AnesthetistNameFrame") })
            {
                // The answer is queued before the tap, so the action sheet raised by tapping the
                // patient takes this option.
                TestDevice.Answer(option);
                screen.Tap("Omar Said");
                // Waits until a page other than the main page is on top, whichever of the three it
                // is.
                TestDevice.Until(() => !(TestDevice.CurrentPage is DrareTor.MainPage));
                Assert.Equal((false, true), (Named<Frame>(hidden).IsVisible, Named<Frame>(shown).IsVisible));
                Screen.Back();
                Home();
            }
        }

        [Fact]
        public void CustomFieldsAreAddedRefusedEditedAndListed()
        {
            // A reserved name stored as "OldField" makes the later "Old Field" count as already
            // used: names are compared without their spaces, as the element name SugarLevel for
            // "Sugar Level" also shows.
            TestDevice.LaunchActivated(db => db.ReservedCustomFields.Add(new ReservedCustomFields { Name = "OldField" }));
            TestDevice.OpenFromMenu("Custom Fields");
            screen.Tap("AddCustomFieldBtn");
            // Fills one field's form and saves it; menu items are typed only for types that take
            // them, such as type 4 with "Good\nBad".
            void Add(string name, string type, string menu = null)
            {
                screen.Type("CustomFieldNameTB", name);
                screen.Pick("NoResultsCB", "1");
                screen.Pick("ResultTypeCB", type);
                if (menu != null)
                    screen.Type("MenuItemsTB", menu);
                screen.Tap("SaveCustomFields");
            }
            Add("Sugar Level", "0");
            Add("Mood", "4", "Good\nBad");
            // Each accepted field raises one alert titled "Custom Field"; waiting for two makes
            // sure both saves finished before the refused ones begin.
            TestDevice.Until(() => TestDevice.Alerts.Count(a => a.Title == "Custom Field") == 2);
            // Three refusals: a repeat of "Sugar Level", the reserved "Old Field", and a name
            // whose first character after the leading space is a digit.
            foreach (string name in new[] { "Sugar Level", "Old Field", " 2nd Test" })
                Add(name, "2");
            TestDevice.Until(() => TestDevice.Alerts.Count == 5);
            // Skip(2) passes over the two success alerts; each message is reduced to a short key
            // by its substring, so only the reason is compared.
            Assert.Equal(new[] { "used earlier", "used earlier", "cannot begin with a number" },
                TestDevice.Alerts.Skip(2).Select(a => a.Message.Contains("already used earlier") ? "used earlier" : a.Message.Contains("cannot begin with a number") ? "cannot begin with a number" : a.Message));
            // Each field becomes an element named after its name without spaces, keeping the
            // spaced name in Name, its type in Type and the menu items as text; the three refused
            // names are absent.
            using (var db = new DoctorDatabaseContext())
                Assert.Equal("<C><SugarLevel Name=\"Sugar Level\" Type=\"0\" /><Mood Name=\"Mood\" Type=\"4\">Good\nBad</Mood></C>",
                    System.Xml.Linq.XElement.Parse(db.DatabaseInforamtion.First().CutomFields).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));

            Screen.Back();
            var list = Named<ListView>("CustomFieldsList");
            // Details shows type 0 as "Integer" and type 4 as "Menu".
            Assert.Equal(new[] { "Sugar Level | Type: Integer", "Mood | Type: Menu" },
                ((IEnumerable<DrareTor.SettingsPages.DisplayCustomFields.CustomFieldInfo>)list.ItemsSource).Select(f => f.Name + " | " + f.Details));
            // Edit Mood from its row: always shown from now on.
            var cell = (ViewCell)list.ItemTemplate.CreateContent();
            cell.BindingContext = ((IEnumerable<object>)list.ItemsSource).Last();
            Descendants(cell.View).OfType<Button>().Single(b => b.Text == "Edit").SendClicked();
            TestDevice.Until(() => TestDevice.CurrentPage is DrareTor.SettingsPages.AddCustomFields);
            // The name entry is filled but disabled, so editing keeps the field's name and so its
            // element name.
            Assert.Equal(("Mood", false), (Named<Entry>("CustomFieldNameTB").Text, Named<Entry>("CustomFieldNameTB").IsEnabled));
            screen.Check("AlwaysShownCheckBox", true);
            screen.Tap("SaveCustomFields");
            TestDevice.Until(() => TestDevice.CurrentPage is DrareTor.SettingsPages.DisplayCustomFields);
            // The same ListView is read again after returning; its items now show Mood as shown.
            Assert.True(((IEnumerable<DrareTor.SettingsPages.DisplayCustomFields.CustomFieldInfo>)list.ItemsSource).Last().Shown);

            // An eighth field is refused.
            using (var db = new DoctorDatabaseContext())
            {
                var info = db.DatabaseInforamtion.First();
                // Five more elements are written straight into the stored XML, making 2 + 5 = 7
                // fields, so the next add is the eighth.
                info.CutomFields = info.CutomFields.Replace("</C>", "<A Name=\"A\" Type=\"2\" /><B Name=\"B\" Type=\"2\" /><D Name=\"D\" Type=\"2\" /><E Name=\"E\" Type=\"2\" /><F Name=\"F\" Type=\"2\" /></C>");
                db.SaveChanges();
            }
            screen.Tap("AddCustomFieldBtn");
            Add("Eighth", "2");
            TestDevice.Until(() => TestDevice.Alerts.Last().Message == "You can't add more than 7 custom fields");
        }

        [Fact]
        public void OnlyAlwaysShownFieldsComeWithANewVisitAndTheToolbarAddsTheOthers()
        {
            TestDevice.LaunchActivated(db =>
            {
                TestDevice.AddPatient(db, "Omar Said", 1, new DateTime(1980, 1, 1));
                // SugarLevel is the only field carrying a Shown attribute; Vitals is a group
                // without a Type that holds Pulse and Tone.
                db.DatabaseInforamtion.First().CutomFields = "<C><SugarLevel Name=\"Sugar Level\" Type=\"0\" Shown=\"\" /><Mood Name=\"Mood\" Type=\"4\">Good\nBad</Mood>" +
                    "<Vitals Name=\"Vitals\"><Pulse Name=\"Pulse\" Type=\"0\" /><Tone Name=\"Tone\" Type=\"3\">Low\nHigh</Tone></Vitals></C>";
            });
            TestDevice.Answer("Add Visit");
            screen.Tap("Omar Said");
            TestDevice.Until(() => TestDevice.CurrentPage is VisitsPage);
            var fields = Named<StackLayout>("CustomFieldsStack");
            // Each frame's BindingContext is the element name plus "Frame"; at first only the
            // field marked as shown is present.
            Assert.Equal(new[] { "SugarLevelFrame" }, fields.Children.Select(f => f.BindingContext));
            screen.Tap("Vitals");
            screen.Tap("Mood");
            // Frames are appended in the order their toolbar items were tapped: Vitals before
            // Mood.
            Assert.Equal(new[] { "SugarLevelFrame", "VitalsFrame", "MoodFrame" }, fields.Children.Select(f => f.BindingContext));
            // The toolbar stays in the stored order (Sugar Level, Mood, Vitals) whatever the tap
            // order, with every item now carrying the check mark.
            Assert.Equal(new[] { "\u2713  Sugar Level", "\u2713  Mood", "\u2713  Vitals" }, TestDevice.CurrentPage.ToolbarItems.Select(t => t.Text));
            // The inputs come in frame order: SugarLevel entry, Vitals' Pulse entry and Tone
            // picker, then the Mood picker; index 1 picks the second menu item, so Tone becomes
            // "High" and Mood "Bad".
            var inputs = Descendants(fields).Where(e => e is Entry || e is Picker).ToList();
            ((Entry)inputs[0]).Text = "120";
            ((Entry)inputs[1]).Text = "72";
            ((Picker)inputs[2]).SelectedIndex = 1;
            ((Picker)inputs[3]).SelectedIndex = 1;
            screen.Type("CCTB", "Headache");
            screen.Tap("SaveAll");
            // Saving hides SaveAll, which marks the write as done.
            TestDevice.Until(() => !Named<Button>("SaveAll").IsVisible);
            // The stored values follow the field definitions' order (SugarLevel, Mood, Vitals),
            // not the order of the frames on the page.
            using (var db = new DoctorDatabaseContext())
                Assert.Equal("<C><SugarLevel>120</SugarLevel><Mood>Bad</Mood><Vitals><Pulse>72</Pulse><Tone>High</Tone></Vitals></C>",
                    System.Xml.Linq.XElement.Parse(db.Visitors.Single().CutomFields).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }

        static Visitors Visit(long patient, DateTime day, string cc, string diagnosis, string treatment) =>
            new Visitors { PatientId = patient, DateOfVisiting = day, ChiefComplaint = cc, Diagnosis = diagnosis, Treatment = treatment };

        [Fact]
        public void VisitsSearchFindsEachFieldWithinTheRangeIncludingTheEndDayOnly()
        {
            // Visits are stored on their day at 00:00, as the visit page's date picker gives them.
            TestDevice.LaunchActivated(db =>
            {
                // The expected ids below assume the visits get ids 1 to 5 in the order added:
                // 9th=1, 10th=2, 12th=3, 13th=4, Sara's 11th=5.
                long ali = TestDevice.AddPatient(db, "Ali Hasan", 1, new DateTime(1980, 1, 1)).Id, sara = TestDevice.AddPatient(db, "Sara Omar", 1, new DateTime(1990, 1, 1)).Id;
                db.Visitors.AddRange(
                    Visit(ali, new DateTime(2024, 5, 9), "Cough", "Flu", "Rest"),
                    Visit(ali, new DateTime(2024, 5, 10), "Headache", "Migraine", "Ibuprofen"),
                    Visit(ali, new DateTime(2024, 5, 12), "Fever", "Flu", "Paracetamol"),
                    Visit(ali, new DateTime(2024, 5, 13), "Fever", "Flu", "Paracetamol"),
                    Visit(sara, new DateTime(2024, 5, 11), "Rash", "Eczema", "Cream"));
            });
            TestDevice.OpenFromMenu("Search in visits");
            screen.SetDate("FromDate", "2024-05-10");
            screen.SetDate("ToDate", "2024-05-12");
            List<long> Search(int by, string text)
            {
                Named<Picker>("SearchByCB").SelectedIndex = by;
                screen.Type("SearchInVisitsTB", text);
                screen.Tap("GetVisitsBtn");
                TestDevice.Until(() => Named<Button>("GetVisitsBtn").IsEnabled);
                // No results leave ItemsSource null; it is read as an empty list.
                return ((List<GetVisitsModel>)Named<ListView>("VisitsGridView").ItemsSource ?? new List<GetVisitsModel>()).Select(v => v.VisitId).ToList();
            }
            // From 10 to 12 May: ids 2, 3 and 5, listed from highest id to lowest; the 13th at
            // 00:00 is the first moment after the end day and stays out.
            Assert.Equal(new long[] { 5, 3, 2 }, Search(0, ""));
            // 3 matches of the 5 visits in the table gives 60.00%; the total counts every visit,
            // not just those in range.
            Assert.Equal("Matches: 3 from 5 (60.00%)", Named<Label>("TotalMatchesLabel").Text);
            // Index 0 searches patient names, case-insensitively; indexes 1 to 3 search chief
            // complaint, diagnosis and treatment by part of the word, and visit 4 ("Fever", "Flu")
            // stays out because it falls on the 13th.
            Assert.Equal(new long[] { 5 }, Search(0, "SARA"));
            Assert.Equal(new long[] { 3 }, Search(1, "fev"));
            Assert.Equal(new long[] { 3 }, Search(2, "flu"));
            Assert.Equal(new long[] { 2 }, Search(3, "ibu"));

            Search(1, "fever");
            screen.Tap("Paracetamol");
            TestDevice.Until(() => TestDevice.CurrentPage is VisitsPage);
            // Index 2 is the third of Ali's four visits counted from the earliest, the one on 12
            // May.
            Assert.Equal(("Visit Details of Ali Hasan", "Fever", 2), (TestDevice.CurrentPage.Title, Named<Label>("CCLK").Text, Named<Picker>("VisitsCB").SelectedIndex));
        }

        [Fact]
        public void DetectingTheDatesTakesTheFirstAndLastStoredDayAndKeepsThePickersWhenThereIsNone()
        {
            TestDevice.LaunchActivated(db =>
            {
                long id = TestDevice.AddPatient(db, "Ali Hasan", 1, new DateTime(1980, 1, 1)).Id;
                // The later operation has a time of day; detection gives its date alone.
                db.Operations.AddRange(
                    new Operations { PatientId = id, OperationDate = new DateTime(2024, 5, 13, 10, 0, 0) },
                    new Operations { PatientId = id, OperationDate = new DateTime(2024, 5, 9) });
            });
            (DateTime, DateTime, bool) Detect(string button)
            {
                // The pickers start at a known pair, so "kept" can be told apart from "detected".
                screen.SetDate("FromDate", "2025-01-02");
                screen.SetDate("ToDate", "2025-01-03");
                screen.Tap("click here");
                return (Named<DatePicker>("FromDate").Date, Named<DatePicker>("ToDate").Date, Named<Button>(button).IsEnabled);
            }
            TestDevice.OpenFromMenu("Search in operations");
            Assert.Equal((new DateTime(2024, 5, 9), new DateTime(2024, 5, 13), true), Detect("GetOperationsBtn"));
            Screen.Back();
            Home();
            TestDevice.OpenFromMenu("Search in visits");
            // There are no visits, so the pickers keep their pair; Statistics also keeps it
            // although operations exist.
            Assert.Equal((new DateTime(2025, 1, 2), new DateTime(2025, 1, 3), true), Detect("GetVisitsBtn"));
            Screen.Back();
            Home();
            TestDevice.OpenFromMenu("Statistics");
            Assert.Equal((new DateTime(2025, 1, 2), new DateTime(2025, 1, 3), true), Detect("GetStatisticsBtn"));
        }

        [Fact]
        public void OperationsSearchAndStatisticsFromTheMenuLeaveOutTheDayAfterTheRange()
        {
            TestDevice.LaunchActivated(db =>
            {
                long id = TestDevice.AddPatient(db, "Ali Hasan", 1, new DateTime(1980, 1, 1)).Id;
                // With the range 12 to 12 May, the operation at 10:00 on the 12th is inside and
                // the one at 00:00 on the 13th is not.
                db.Operations.AddRange(
                    new Operations { PatientId = id, OperationName = "Appendectomy", OperationDate = new DateTime(2024, 5, 12, 10, 0, 0), Cost = 500 },
                    new Operations { PatientId = id, OperationName = "Hernia repair", OperationDate = new DateTime(2024, 5, 13), Cost = 700 });
                db.Visitors.AddRange(
                    new Visitors { PatientId = id, DateOfVisiting = new DateTime(2024, 5, 12), Cost = 10 },
                    new Visitors { PatientId = id, DateOfVisiting = new DateTime(2024, 5, 13), Cost = 20 });
            });
            TestDevice.OpenFromMenu("Search in operations");
            screen.SetDate("FromDate", "2024-05-12");
            screen.SetDate("ToDate", "2024-05-12");
            screen.Tap("GetOperationsBtn");
            TestDevice.Until(() => Named<Button>("GetOperationsBtn").IsEnabled);
            Assert.Equal("Appendectomy", Assert.Single((List<GetOperationsModel>)Named<ListView>("OperationsGridView").ItemsSource).OperationName);
            Screen.Back();
            Home();

            TestDevice.OpenFromMenu("Statistics");
            screen.SetDate("FromDate", "2024-05-12");
            screen.SetDate("ToDate", "2024-05-12");
            screen.Tap("GetStatisticsBtn");
            TestDevice.Until(() => Named<Button>("GetStatisticsBtn").IsEnabled);
            // Only the 10-cost visit on the 12th and the 500-cost operation fall in range; the
            // 20-cost visit and the 700-cost operation on the 13th are left out.
            Assert.Equal(new[] { "Visits: 1", "Total cost of visits: 10", "Operations: 1" },
                new[] { "VisitsLabel", "VisitsCostLabel", "OperationsLabel" }.Select(l => Named<Label>(l).Text));
        }
    }
}
