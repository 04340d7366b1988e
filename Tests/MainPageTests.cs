/*
 * Drives the main page and the pages it opens inside the test process. Most tests call
 * TestDevice.Start, seed the database through a fresh DoctorDatabaseContext and only then build
 * the shell with ShowMainPage, so the page's first load already sees the seeded rows. Controls are
 * found by name and set or clicked directly, and lists are read through their bound ItemsSource.
 * Navigation, alerts and action sheets arrive asynchronously and are awaited with
 * TestDevice.Until.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareTor;
using DrareTor.Database;
using DrareTor.Menus;
using DrareTor.Models;
using DrareTor.Pages;
using DrareTor.Services;
using Launcher;
using XLabs.Ioc;
using XLabs.Platform.Device;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The App collection keeps these tests from running alongside the others that replace
    /// Application.Current.MainPage and its properties.
    /// </summary>
    [Collection("App")]
    public class MainPageTests
    {
        // Properties an activated (or free) device has after Activation; the pages are then built as
        // Activation builds them. No licence server answers the main page's re-check.
        static MainPage ShowMainPage(bool freeVersion)
        {
            TestDevice.NoLicenceServer();
            foreach (var property in freeVersion ? TestDevice.FreeVersion : TestDevice.Activated)
                Application.Current.Properties[property.Key] = property.Value;
            // Gives the XLabs resolver a container that returns the current Android device for
            // IDevice, set before any page is built.
            Resolver.SetResolver(new SimpleContainer().Register<IDevice>(AndroidDevice.CurrentDevice).GetResolver());
            var mainPage = new MainPage();
            var masterDetailPage = new MasterDetailPage { Master = new MainPageMenusAsContentPage(), Detail = new NavigationPage(mainPage) };
            // Both references point at the same shell; the tests later navigate through
            // ApplicationSettings.MainPage.Detail.
            ApplicationSettings.MainPage = masterDetailPage;
            Application.Current.MainPage = masterDetailPage;
            return mainPage;
        }

        /// <summary>
        /// An ItemsSource that is null or holds another element type reads as an empty list, so a
        /// list that has not been filled yet counts zero rows instead of throwing.
        /// </summary>
        static List<T> Rows<T>(MainPage page, string list) => ((page.FindByName<ListView>(list).ItemsSource as IEnumerable<T>) ?? new T[0]).ToList();

        /// <summary>
        /// Returns null unless both the stack and the label are visible, so null means no match
        /// count is shown, as on the unfiltered patients list.
        /// </summary>
        static string Matches(MainPage page) =>
            page.FindByName<StackLayout>("TotalMatchesStack").IsVisible && page.FindByName<Label>("TotalMatches").IsVisible ? page.FindByName<Label>("TotalMatches").Text : null;

        [Fact]
        public void PatientsNewestFirstVisitsOfTheChosenDayAndNameSearch()
        {
            TestDevice.Start();
            DateTime today = DateTime.Today;
            using (var db = new DoctorDatabaseContext())
            {
                var ali = TestDevice.AddPatient(db, "Ali Hasan", 1, today.AddYears(-30), 2);
                var sara = TestDevice.AddPatient(db, "Sara Omar", 2, today.AddYears(-25), 4);
                db.Visitors.Add(new Visitors { PatientId = ali.Id, DateOfVisiting = today.AddHours(10), Diagnosis = "Flu" });
                db.Visitors.Add(new Visitors { PatientId = ali.Id, DateOfVisiting = today.AddDays(-1).AddHours(9), Diagnosis = "Cough" });
                db.Visitors.Add(new Visitors { PatientId = sara.Id, DateOfVisiting = today.AddDays(-1).AddHours(11), Diagnosis = "Asthma" });
                db.SaveChanges();
            }
            MainPage page = ShowMainPage(false);

            // Newest patients come first, so the one added second leads. The visit counts cover
            // every day, not only today. The last AddPatient argument shows as the marital status,
            // 4 as Widow and 2 as Married.
            var patients = Rows<PatientBasicInfo>(page, "PatientsGridView");
            Assert.Equal(new[] { "Sara Omar", "Ali Hasan" }, patients.Select(p => p.Name));
            Assert.Equal(new[] { "25 Year", "30 Year" }, patients.Select(p => p.BirthDateString));
            Assert.Equal(new[] { "Widow", "Married" }, patients.Select(p => p.MaritalStatus));
            Assert.Equal(new[] { 1, 2 }, patients.Select(p => p.VisitsCount));
            Assert.Null(Matches(page));

            // Index 1 switches to the visits list, which shows a date picker and lists only
            // today's visit until the date is changed.
            page.FindByName<Picker>("TableShowOptions").SelectedIndex = 1;
            Assert.True(page.FindByName<DatePicker>("ShowWhichDate").IsVisible);
            Assert.Equal(new[] { "Flu" }, Rows<VisitsBasicInfo>(page, "VisitsGrid").Select(v => v.Diagnosis));
            Assert.Equal("Matches: 1", Matches(page));
            page.FindByName<DatePicker>("ShowWhichDate").Date = today.AddDays(-1);
            // Yesterday's two visits are listed with the 11:00 one before the 9:00 one.
            Assert.Equal(new[] { "Asthma", "Cough" }, Rows<VisitsBasicInfo>(page, "VisitsGrid").Select(v => v.Diagnosis));
            Assert.Equal("Matches: 2", Matches(page));

            // The name filter applies to the visits list and is still applied after switching back
            // to the patients list below.
            page.FindByName<Entry>("SearchNameTB").Text = "Sara";
            Assert.Equal(new[] { "Asthma" }, Rows<VisitsBasicInfo>(page, "VisitsGrid").Select(v => v.Diagnosis));
            Assert.Equal("Matches: 1", Matches(page));
            page.FindByName<Picker>("TableShowOptions").SelectedIndex = 0;
            Assert.Equal(new[] { "Sara Omar" }, Rows<PatientBasicInfo>(page, "PatientsGridView").Select(p => p.Name));
            Assert.Equal("Matches: 1", Matches(page));
        }

        // The activated version lists 50 patients at a time; scrolling to the last row loads the
        // next page, until the list holds them all, oldest last, each once.
        [Fact]
        public void ScrollingThePatientsListToItsEndLoadsTheNextPages()
        {
            // The delegate seeds 57 patients before the activated launch, so they exist when the
            // first page is loaded.
            TestDevice.LaunchActivated(db =>
            {
                for (int i = 1; i <= 57; i++)
                    TestDevice.AddPatient(db, $"Patient {i:00}", 1, DateTime.Today.AddYears(-30));
            });
            var main = (MainPage)TestDevice.CurrentPage;
            // Only the first 50 are listed at first.
            Assert.Equal(50, Rows<PatientBasicInfo>(main, "PatientsGridView").Count);
            // Scrolling to the end loads the remaining seven; the list then reads Patient 57 down
            // to Patient 01 with no row repeated.
            new Screen().Scroll("PatientsGridView");
            Assert.Equal(Enumerable.Range(1, 57).Reverse().Select(i => $"Patient {i:00}"), Rows<PatientBasicInfo>(main, "PatientsGridView").Select(p => p.Name));
        }

        [Fact]
        public void AddPatientPageTakesAnAgeInYearsAndRefusesLettersInThePhone()
        {
            TestDevice.Start();
            MainPage main = ShowMainPage(false);
            main.FindByName<Button>("AddPatientBtn").SendClicked();
            // Navigation runs asynchronously, so the test waits for the page rather than reading
            // it at once.
            TestDevice.Until(() => TestDevice.CurrentPage is AddPatientPage);
            var page = (AddPatientPage)TestDevice.CurrentPage;
            page.FindByName<Entry>("PatientName").Text = "Omar Said";
            // A lone dot is not a number of years, so saving raises the Incorrect age alert.
            page.FindByName<Entry>("AgeTB").Text = ".";
            page.FindByName<Picker>("Gender").SelectedIndex = 0;
            page.FindByName<Button>("AddOrSavePatientBtn").SendClicked();
            TestDevice.Until(() => TestDevice.Alerts.Any(a => a.Title == "Incorrect age"));
            page.FindByName<Entry>("AgeTB").Text = "40";
            page.FindByName<Picker>("Gender").SelectedIndex = 0;
            page.FindByName<Entry>("Phone").Text = "0123abc";
            page.FindByName<Button>("AddOrSavePatientBtn").SendClicked();
            // The phone error is read right after the click without waiting, so this check runs
            // synchronously on the page.
            Assert.True(page.FindByName<Label>("PhoneError").IsVisible);
            Assert.Equal("The number contains characters or symbols", page.FindByName<Label>("PhoneError").Text);

            page.FindByName<Entry>("Phone").Text = "0123456789";
            page.FindByName<Button>("AddOrSavePatientBtn").SendClicked();
            TestDevice.Until(() => TestDevice.CurrentPage == main);
            using (var db = new DoctorDatabaseContext())
            {
                var patient = db.PatientInformation.Single();
                // Gender picker index 0 is stored as 1, and the age of 40 becomes a birth date
                // exactly 40 years before today.
                Assert.Equal(("Omar Said", (short)1, "0123456789"), (patient.Name, patient.Gender, patient.PhoneNumber));
                Assert.Equal(DateTime.Today.AddYears(-40), patient.BirthDate);
            }
            Assert.Equal("40 Year", Rows<PatientBasicInfo>(main, "PatientsGridView").Single().BirthDateString);
        }

        // A patient born on this day of the month some months ago is that many whole months old.
        [Fact]
        public void TheFullAgeOfAPatientBornOnThisDayOfTheMonthCountsWholeMonths()
        {
            TestDevice.Start();
            DateTime today = DateTime.Today;
            // Births fall 13 to 23 months ago. Any whose day of the month moved because AddMonths
            // clamped it to a shorter month is dropped, since its age would not be whole months.
            var births = Enumerable.Range(1, 11).Select(months => today.AddYears(-1).AddMonths(-months)).Where(birth => birth.Day == today.Day).ToList();
            using (var db = new DoctorDatabaseContext())
                foreach (DateTime birth in births)
                    TestDevice.AddPatient(db, "Born " + birth.ToString("yyyy-MM-dd"), 1, birth);
            // The NeedFullAge property makes the list show years and months instead of whole
            // years.
            Application.Current.Properties["NeedFullAge"] = true;
            MainPage main = ShowMainPage(false);
            // The expected text counts the months from birth to today minus one full year: a birth
            // 13 months ago reads 1Y 1M with a trailing space, and one 23 months ago reads 1Y 11M.
            // Sorting by birth date descending gives the same youngest-first order as births.
            Assert.Equal(births.Select(birth => $"1Y {(today.Year - birth.Year) * 12 + today.Month - birth.Month - 12}M "),
                Rows<PatientBasicInfo>(main, "PatientsGridView").OrderByDescending(p => p.BirthDate).Select(p => p.BirthDateString));
        }

        [Fact]
        public void FreeVersionTakesTheTenthPatientAndRefusesTheEleventh()
        {
            TestDevice.Start();
            using (var db = new DoctorDatabaseContext())
                for (int i = 1; i <= 9; i++)
                    TestDevice.AddPatient(db, "Patient " + i, 1, DateTime.Today.AddYears(-i));
            MainPage main = ShowMainPage(true);
            // Nine patients keep the free-version notice hidden; once the tenth is saved it
            // appears.
            Assert.False(main.FindByName<StackLayout>("FreeVersionStack").IsVisible);

            main.FindByName<Button>("AddPatientBtn").SendClicked();
            TestDevice.Until(() => TestDevice.CurrentPage is AddPatientPage);
            var page = (AddPatientPage)TestDevice.CurrentPage;
            page.FindByName<Entry>("PatientName").Text = "Tenth";
            page.FindByName<Picker>("Gender").SelectedIndex = 1;
            page.FindByName<Button>("AddOrSavePatientBtn").SendClicked();
            TestDevice.Until(() => TestDevice.CurrentPage == main);
            Assert.Equal(10, Rows<PatientBasicInfo>(main, "PatientsGridView").Count);
            Assert.True(main.FindByName<StackLayout>("FreeVersionStack").IsVisible);

            main.FindByName<Button>("AddPatientBtn").SendClicked();
            // The eleventh attempt is refused on the main page itself: no add page opens, and the
            // database still holds ten patients.
            TestDevice.Until(() => TestDevice.Alerts.Any(a => a.Title == "Demo version expired"));
            Assert.Same(main, TestDevice.CurrentPage);
            using (var db = new DoctorDatabaseContext())
                Assert.Equal(10, db.PatientInformation.Count());
        }

        [Fact]
        public void AddCustomFieldsWritesAGroupWithAMenuAndLoadsItForEditing()
        {
            TestDevice.Start();
            ShowMainPage(false);
            var page = new DrareTor.SettingsPages.AddCustomFields();
            ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            // Row i of the field list is a Frame around a StackLayout. Its part 1 holds the
            // field's name entry and type picker, and its part 2 holds the options editor.
            StackLayout Row(DrareTor.SettingsPages.AddCustomFields p, int i, int part) =>
                (StackLayout)((StackLayout)((Frame)p.FindByName<StackLayout>("MultiCustomFieldStack").Children[i]).Content).Children[part];
            page.FindByName<Entry>("CustomFieldNameTB").Text = "Blood Test";
            // Choosing index 1 shows the frame for several fields, and its third row starts
            // hidden.
            page.FindByName<Picker>("NoResultsCB").SelectedIndex = 1;
            Assert.True(page.FindByName<Frame>("MultiCustomFieldFrame").IsVisible);
            Assert.False(page.FindByName<StackLayout>("MultiCustomFieldStack").Children[2].IsVisible);
            ((Entry)Row(page, 0, 1).Children[0]).Text = "Sugar";
            ((Picker)Row(page, 0, 1).Children[1]).SelectedIndex = 1;
            ((Entry)Row(page, 1, 1).Children[0]).Text = "Result";
            ((Picker)Row(page, 1, 1).Children[1]).SelectedIndex = 3;
            // Type index 3 reveals the options editor for that row.
            Assert.True(Row(page, 1, 2).IsVisible);
            ((Editor)Row(page, 1, 2).Children[1]).Text = "Normal\nHigh\n";
            page.FindByName<CheckBox>("AlwaysShownCheckBox").IsChecked = true;
            page.FindByName<Button>("SaveCustomFields").SendClicked();
            TestDevice.Until(() => TestDevice.Alerts.Any(a => a.Title == "Custom Field"));
            using (var db = new DoctorDatabaseContext())
            {
                // The stored XML names each element after its field name with spaces removed. It
                // keeps the shown name in Name, the picker index in Type and the options without
                // the trailing newline, and marks the checked box with Shown. Parsing and
                // reserializing without formatting makes the comparison ignore whitespace layout.
                Assert.Equal("<C><BloodTest Name=\"Blood Test\" Shown=\"\"><Sugar Name=\"Sugar\" Type=\"1\" /><Result Name=\"Result\" Type=\"3\">Normal\nHigh</Result></BloodTest></C>",
                    System.Xml.Linq.XElement.Parse(db.DatabaseInforamtion.First().CutomFields).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
                // The element name is reserved, not the display name.
                Assert.Equal("BloodTest", db.ReservedCustomFields.Single().Name);
            }

            // Passing the element name opens the page for editing; the options come back joined by
            // Environment.NewLine.
            var edit = new DrareTor.SettingsPages.AddCustomFields("BloodTest");
            Assert.Equal("Blood Test", edit.FindByName<Entry>("CustomFieldNameTB").Text);
            Assert.Equal(new[] { "Sugar", "Result" }, new[] { 0, 1 }.Select(i => ((Entry)Row(edit, i, 1).Children[0]).Text));
            Assert.Equal(3, ((Picker)Row(edit, 1, 1).Children[1]).SelectedIndex);
            Assert.Equal("Normal" + Environment.NewLine + "High", ((Editor)Row(edit, 1, 2).Children[1]).Text);
            Assert.True(edit.FindByName<CheckBox>("AlwaysShownCheckBox").IsChecked);
        }

        /// <summary>
        /// Flattens a view tree depth first: the view itself, then a ScrollView's content or a
        /// layout's children; every other view is a leaf.
        /// </summary>
        static IEnumerable<View> Views(View view) =>
            new[] { view }.Concat(view is ScrollView scroll ? Views(scroll.Content) : view is Layout<View> layout ? layout.Children.SelectMany(Views) : new View[0]);

        [Fact]
        public void EveryRowOfThePaidMenuOpensItsPage()
        {
            TestDevice.Start();
            MainPage main = ShowMainPage(false);
            var menu = (MainPageMenusAsContentPage)ApplicationSettings.MainPage.Master;
            // Menu rows are the visible StackLayouts that carry a gesture recognizer.
            var rows = Views(menu.Content).OfType<StackLayout>().Where(row => row.IsVisible && row.GestureRecognizers.Count > 0).ToList();
            var opened = new List<string>();
            // The attachment-sending row is skipped, which is why 14 rows yield 13 opened pages.
            foreach (StackLayout row in rows.Where(row => !row.Children.OfType<Label>().Any(l => l.Text == "Send attachment to computer")))
            {
                ((TapGestureRecognizer)row.GestureRecognizers[0]).SendTapped(row);
                TestDevice.Until(() => TestDevice.CurrentPage != main);
                opened.Add(TestDevice.CurrentPage.GetType().Name);
                // Popping back to the main page before the next tap lets the wait above detect
                // each new page.
                ApplicationSettings.MainPage.Detail.Navigation.PopAsync();
            }
            Assert.Equal(new[] { "ApplicationSetting", "MedicalHistorySettings", "VisitsSettings", "OperationsSettings", "VisitsSearch", "OperationsSearch",
                "Statistics", "DisplayCustomFields", "CreateBackup", "RestoreBackupPage", "UploadBackupToCloudPage", "RestoreBackupFromCloud", "About" }, opened);
            Assert.Equal(14, rows.Count);
        }

        [Fact]
        public void AFreshStartShowsActivationAndAnActivatedStartTheShell()
        {
            string folder = TestDevice.Start();
            TestDevice.NoLicenceServer();
            Assert.IsType<Activation>(TestDevice.CurrentPage);
            // With an activation code saved, a new App opens the shell straight away instead of
            // Activation.
            Application.Current.Properties["ActivationCode"] = "code";
            Application.Current.SavePropertiesAsync().Wait();
            var app = new App(System.IO.Path.Combine(folder, "DoctorDatabase.db"));
            var shell = Assert.IsType<MasterDetailPage>(app.MainPage);
            Assert.Same(shell, ApplicationSettings.MainPage);
            Assert.IsType<MainPage>(((NavigationPage)shell.Detail).RootPage);
            using (var db = new DoctorDatabaseContext())
                Assert.Equal(("<C></C>", 42L), (db.DatabaseInforamtion.Single().CutomFields, db.DatabaseInforamtion.Single().Version));
        }

        [Fact]
        public void DeletingAPatientFromTheListRemovesTheirRowAndAttachmentFolder()
        {
            string folder = TestDevice.Start();
            long keptId, goneId;
            using (var db = new DoctorDatabaseContext())
            {
                keptId = TestDevice.AddPatient(db, "Kept", 1, DateTime.Today.AddYears(-20)).Id;
                goneId = TestDevice.AddPatient(db, "Gone", 2, DateTime.Today.AddYears(-20)).Id;
                db.Visitors.Add(new Visitors { PatientId = goneId, DateOfVisiting = DateTime.Today });
                db.Operations.Add(new Operations { PatientId = goneId, OperationDate = DateTime.Today });
                db.SaveChanges();
            }
            foreach (long id in new[] { keptId, goneId })
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, id.ToString()));
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, id.ToString(), "1.jpg"), "");
            }
            Application.Current.Properties["AttachmentPath"] = folder; // as the start writes it
            MainPage main = ShowMainPage(false);
            // The visits and operations lists, whose handlers have no Delete, do not offer it.
            foreach (int view in new[] { 1, 2 })
            {
                main.FindByName<Picker>("TableShowOptions").SelectedIndex = view;
                var rows = main.FindByName<ListView>(view == 1 ? "VisitsGrid" : "OperationsGrid");
                // A cell is created from the template and bound by hand to the list's single row,
                // so its tap handler can be fired directly.
                var row = (ViewCell)rows.ItemTemplate.CreateContent();
                row.BindingContext = ((System.Collections.IEnumerable)rows.ItemsSource).Cast<object>().Single();
                // Cancel is set as the answer before the tap opens this row's action sheet.
                TestDevice.Answer("Cancel");
                ((TapGestureRecognizer)row.View.GestureRecognizers[0]).SendTapped(row.View);
                // Sheets accumulate across passes, so the count is 1 after the visits row and 2
                // after the operations row.
                TestDevice.Until(() => TestDevice.ActionSheets.Count == view);
                Assert.Contains("Edit", TestDevice.ActionSheets.Last().Buttons);
                Assert.DoesNotContain("Delete", TestDevice.ActionSheets.Last().Buttons);
            }
            main.FindByName<Picker>("TableShowOptions").SelectedIndex = 0;
            var list = main.FindByName<ListView>("PatientsGridView");
            var cell = (ViewCell)list.ItemTemplate.CreateContent();
            cell.BindingContext = Rows<PatientBasicInfo>(main, "PatientsGridView").Single(p => p.Name == "Gone");
            // Delete is set as the answer before the patient row's sheet opens.
            TestDevice.Answer("Delete", true);
            ((TapGestureRecognizer)cell.View.GestureRecognizers[0]).SendTapped(cell.View);
            // The delete completes asynchronously, so the test waits for the list to shrink to one
            // row.
            TestDevice.Until(() => Rows<PatientBasicInfo>(main, "PatientsGridView").Count == 1);
            Assert.Equal("Kept", Rows<PatientBasicInfo>(main, "PatientsGridView").Single().Name);
            // Only the deleted patient's attachment folder is removed; the kept patient's file
            // remains.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(folder, goneId.ToString())));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(folder, keptId.ToString(), "1.jpg")));
            using (var db = new DoctorDatabaseContext())
                Assert.Equal(new[] { keptId }, db.PatientInformation.Select(p => p.Id).ToArray());
        }
    }
}
