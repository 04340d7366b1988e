/*
 * Runs the visits page end to end on a fresh test device. Each test seeds the database with the
 * custom-field definitions in Fields, patient 1 and any given visits. It then makes a VisitsPage
 * the app's main page and drives the page's controls through FindByName and fixed child indexes.
 * Finally it checks the visit rows read back from the database and the files under the device
 * folder. Start sets the shared folder field, so each test calls it before anything else.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Pages;
using Launcher;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, not in parallel, which these need
    /// because every test replaces the static Application.Current.MainPage.
    /// </summary>
    [Collection("App")]
    public class VisitsPageTests
    {
        /// <summary>
        /// The Grade element's text lists its picker choices one per line, so SelectedIndex 1 on
        /// the Grade picker stores "B", as the custom-field test checks.
        /// </summary>
        const string Fields = "<C><BloodTest Name=\"Blood Test\" Type=\"0\" Shown=\"\" />"
            + "<Lipids Name=\"Lipids\" Shown=\"\"><LDL Name=\"LDL\" Type=\"1\" /><Grade Name=\"Grade\" Type=\"3\">A\nB</Grade></Lipids>"
            + "<Labname Name=\"Lab name\" Type=\"2\" Shown=\"\" /></C>";

        /// <summary>
        /// The device data folder that TestDevice.Start returns. Attachment files are looked up in
        /// its subfolder named 1.
        /// </summary>
        string folder;

        /// <summary>A fresh device whose database holds the custom-field definitions, patient 1 and
        /// the given visits (ids from 1) with their attachment files.</summary>
        void Start(params Visitors[] visits)
        {
            // A new device is started on every call, so no rows or files carry over from an
            // earlier test.
            folder = TestDevice.Start();
            using (var db = new DoctorDatabaseContext(Path.Combine(folder, "DoctorDatabase.db")))
            {
                // Single needs exactly one information row in the new database. The stored
                // definitions are replaced by Fields before the page reads them.
                db.DatabaseInforamtion.Single().CutomFields = Fields;
                db.PatientInformation.Add(new PatientInformation { Name = "P", Gender = 1, BirthDate = DateTime.Today.AddYears(-30) });
                // Saving the patient before any visit makes it the first row, so it gets the id 1
                // that each visit below is given.
                db.SaveChanges();
                foreach (var v in visits)
                {
                    v.PatientId = 1;
                    db.Visitors.Add(v);
                    // Saving after each visit makes the ids follow the argument order: the first
                    // visit is 1 and the second is 2. VisitsPage(2, ...) and the Id asserts rely
                    // on this.
                    db.SaveChanges();
                    foreach (var a in v.VisitsAttachments)
                    {
                        Directory.CreateDirectory(Path.Combine(folder, "1"));
                        // The files are empty because the tests only check whether each file
                        // exists and where it is.
                        File.WriteAllText(Path.Combine(folder, "1", a.FileName), "");
                    }
                }
            }
        }

        static VisitsPage Show(VisitsPage page)
        {
            // Wrapping the page in a NavigationPage and making it the main page shows it as the
            // app would. Returning the page lets a test construct and show it in one expression.
            Application.Current.MainPage = new NavigationPage(page);
            return page;
        }

        /// <summary>
        /// FindByName looks up a named element of the page's XAML and casts it to T.
        /// </summary>
        static T Get<T>(Page page, string name) => page.FindByName<T>(name);

        static void Tap(View view)
        {
            // Raises Tapped on every tap recognizer of the view. A view with no tap recognizer is
            // left unchanged.
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
        }

        /// <summary>The Save button of the Save/Cancel row last added to the layout.</summary>
        static Button SaveOf(Layout<View> layout) => (Button)((StackLayout)layout.Children.Last()).Children[0];

        /// <summary>
        /// The index follows the element order of Fields: 0 is BloodTest, 1 is the Lipids group and
        /// 2 is Labname.
        /// </summary>
        static Frame CustomField(VisitsPage page, int index) => (Frame)Get<StackLayout>(page, "CustomFieldsStack").Children[index];

        /// <summary>
        /// A group frame's content stack holds a stack of sub-field rows as its second child. Row 0
        /// is LDL and row 1 is Grade. In each row child 1 is the input, child 2 the value label and
        /// child 3 the error label.
        /// </summary>
        static StackLayout GroupRow(Frame group, int i) => (StackLayout)((StackLayout)((StackLayout)group.Content).Children[1]).Children[i];

        static Visitors[] Rows()
        {
            // Opens a new context, so the test reads what the page has saved rather than anything
            // tracked in memory.
            using (var db = new DoctorDatabaseContext())
                return db.Visitors.OrderBy(x => x.Id).ToArray();
        }

        [Fact]
        public void AddingAVisitWritesItsValuesOnceAndBadNumbersWriteNothing()
        {
            Start();
            var page = Show(new VisitsPage(1, DisplayMode.Add));
            Get<Entry>(page, "SYSTB").Text = "120";
            Get<Entry>(page, "DIATB").Text = "80";
            // "7x" is not a number, so the first Save click fails on the pulse rate.
            Get<Entry>(page, "PulseRateTB").Text = "7x";
            Get<Editor>(page, "TreatmentTB").Text = "Aspirin";
            ((Entry)((StackLayout)((StackLayout)CustomField(page, 0).Content).Children[0]).Children[1]).Text = "5";
            StackLayout ldl = GroupRow(CustomField(page, 1), 0);
            ((Entry)ldl.Children[1]).Text = "x";
            var save = Get<Button>(page, "SaveAll");

            save.SendClicked();
            Assert.True(Get<Label>(page, "PulseRateError").IsVisible);
            Get<Entry>(page, "PulseRateTB").Text = "72";
            save.SendClicked();
            // A bad number in a group shows the row's error label, not its value label.
            Assert.True(ldl.Children[3].IsVisible);
            Assert.False(ldl.Children[2].IsVisible);
            // Neither failed click wrote a row, so one bad value anywhere on the page blocks the
            // whole save.
            Assert.Empty(Rows());

            ((Entry)ldl.Children[1]).Text = "";
            // An empty LDL entry counts as no value, so this third click saves.
            save.SendClicked();
            // Single proves that the three clicks together wrote exactly one visit.
            var visit = Assert.Single(Rows());
            Assert.Equal(new long?[] { 120, 80, 72 }, new[] { visit.SYS, visit.DIA, visit.PulseRate });
            Assert.Equal("Aspirin", visit.Treatment);
            // Fields the test never filled stay null instead of being stored as zero or as an
            // empty string.
            Assert.Null(visit.HPI);
            Assert.Null(visit.Weight);
            Assert.Null(visit.Cost);
            Assert.Null(visit.HydrationStatus);
            // Custom values are stored as XML whose element names are the tag names from the
            // definitions.
            Assert.Equal("5", XElement.Parse(visit.CutomFields).Element("BloodTest").Value);
            // After a successful add, Save is hidden and the saved values show in the labels.
            Assert.False(save.IsVisible);
            Assert.Equal("72", Get<Label>(page, "PulseRateLK").Text);
        }

        // As on the phone, typed keys pass the entry renderer's key listener: a numeric custom
        // field lets in only digits and '.', a String custom field and a plain entry all.
        [Fact]
        public void TypingIntoANumericCustomFieldKeepsOnlyDigitsAndThePointAndIntoAStringFieldAll()
        {
            Start();
            var page = Show(new VisitsPage(1, DisplayMode.Add));
            var screen = new Screen();
            // Captures the on-screen id of each view the screen text lists as CustomNumericEntry.
            // The asserts show the first match is BloodTest and the last is Labname.
            var entries = Regex.Matches(screen.Show(), @"\[(\d+)\] CustomNumericEntry");
            screen.Type(entries[0].Groups[1].Value, "12a.5-");
            // For "12a.5-", the letter and the minus sign are dropped, leaving "12.5".
            Assert.Equal("12.5", ((Entry)((StackLayout)((StackLayout)CustomField(page, 0).Content).Children[0]).Children[1]).Text);
            screen.Type(entries[entries.Count - 1].Groups[1].Value, "City Lab 2");
            Assert.Equal("City Lab 2", ((Entry)((StackLayout)((StackLayout)CustomField(page, 2).Content).Children[0]).Children[1]).Text);
            // A plain entry keeps "7x" as typed. Bad numbers there are only caught when Save is
            // clicked, as the first test shows.
            screen.Type("PulseRateTB", "7x");
            Assert.Equal("7x", Get<Entry>(page, "PulseRateTB").Text);
        }

        [Fact]
        public void BrowsingAPatientsVisitsShowsTheChosenVisit()
        {
            var second = new Visitors { Diagnosis = "D2", SYS = 110, DateOfVisiting = DateTime.Today };
            second.VisitsAttachments.Add(new VisitsAttachments { FileName = "2.jpg" });
            // Visit 1 (D1) is dated yesterday and visit 2 (D2) today.
            Start(new Visitors { Diagnosis = "D1", DateOfVisiting = DateTime.Today.AddDays(-1) }, second);

            var page = Show(new VisitsPage(1, DisplayMode.PreviousInfo));
            Assert.Equal("D1", Get<Label>(page, "DiagnosisLK").Text);
            // D1 has no SYS value, so its unit label is hidden.
            Assert.False(Get<Label>(page, "SYSUnit").IsVisible);
            // Picker index 1 is visit 2, and selecting it redraws every label for that visit.
            Get<Picker>(page, "VisitsCB").SelectedIndex = 1;
            Assert.Equal("D2", Get<Label>(page, "DiagnosisLK").Text);
            Assert.Equal("110", Get<Label>(page, "SYSLK").Text);
            Assert.True(Get<Label>(page, "SYSUnit").IsVisible);
            Assert.True(Get<Label>(page, "DiagnosisLK").IsVisible);
            Assert.False(Get<Entry>(page, "DiagnosisTB").IsVisible);
            // Each attachment image has the file's full path under folder/1 as its BindingContext.
            Assert.Equal(Path.Combine(folder, "1", "2.jpg"), Assert.Single(Get<Grid>(page, "ImgsGrid2").Children).BindingContext);

            page = Show(new VisitsPage(2, DisplayMode.Details));
            // Details mode with 2 preselects picker index 1, the second visit.
            Assert.Equal(1, Get<Picker>(page, "VisitsCB").SelectedIndex);
            Assert.Equal("D2", Get<Label>(page, "DiagnosisLK").Text);
        }

        [Fact]
        public void EditingTheSecondVisitChangesThatVisitOnly()
        {
            Start(new Visitors { Diagnosis = "D1", DateOfVisiting = DateTime.Today }, new Visitors { Diagnosis = "D2", DateOfVisiting = DateTime.Today });
            var page = Show(new VisitsPage(2, DisplayMode.Details));

            Label diagnosis = Get<Label>(page, "DiagnosisLK");
            // The label's grandparent is the field's frame, and tapping the frame opens the field
            // for editing.
            Tap((View)diagnosis.Parent.Parent);
            Get<Entry>(page, "DiagnosisTB").Text = "New";
            // SaveOf takes the Save/Cancel row added last to the label's parent stack, whose first
            // button is Save.
            SaveOf((StackLayout)diagnosis.Parent).SendClicked();

            // Treatment: open, type, cancel, then open again from the unset label.
            Label treatment = Get<Label>(page, "TreatmentLK");
            var frame = (Frame)treatment.Parent.Parent;
            Tap(frame);
            Get<Editor>(page, "TreatmentTB").Text = "T";
            ((Button)((StackLayout)((StackLayout)treatment.Parent).Children.Last()).Children[1]).SendClicked();
            Tap(frame);
            Get<Editor>(page, "TreatmentTB").Text = "T2";
            SaveOf((StackLayout)treatment.Parent).SendClicked();

            var rows = Rows();
            Assert.Equal(new[] { "D1", "New" }, rows.Select(x => x.Diagnosis));
            // Visit 1 keeps a null treatment, and visit 2 holds only the value saved after the
            // cancel.
            Assert.Equal(new[] { null, "T2" }, rows.Select(x => x.Treatment));
            Assert.Equal("New", diagnosis.Text);
        }

        [Fact]
        public void EditedCustomFieldsOfASavedVisitAreWrittenAndReadBack()
        {
            // The stored XML has no Grade element, so the first save of the group adds it.
            Start(new Visitors { DateOfVisiting = DateTime.Today, CutomFields = "<C><BloodTest>5</BloodTest><Lipids><LDL>3.2</LDL></Lipids></C>" });
            var page = Show(new VisitsPage(1, DisplayMode.Details));
            // Activates each toolbar item bound to a custom-field definition. ToList takes a copy
            // of the items before any of them is activated.
            foreach (var item in page.ToolbarItems.Where(x => x.BindingContext is XElement).ToList())
                ((IMenuItemController)item).Activate();

            Frame single = CustomField(page, 0);
            Tap(single);
            var entry = (Entry)((StackLayout)((StackLayout)single.Content).Children[0]).Children[1];
            // Opening the field fills the entry with the stored value.
            Assert.Equal("5", entry.Text);
            entry.Text = "6";
            SaveOf((StackLayout)single.Content).SendClicked();

            Frame group = CustomField(page, 1);
            Tap(group);
            Assert.Equal("3.2", ((Entry)GroupRow(group, 0).Children[1]).Text);
            ((Entry)GroupRow(group, 0).Children[1]).Text = "4.5";
            ((Picker)GroupRow(group, 1).Children[1]).SelectedIndex = 1;
            SaveOf((StackLayout)group.Content).SendClicked();

            // A new page reads from the database, which proves the edits were saved and not just
            // shown.
            page = Show(new VisitsPage(1, DisplayMode.Details));
            foreach (var item in page.ToolbarItems.Where(x => x.BindingContext is XElement).ToList())
                ((IMenuItemController)item).Activate();
            Assert.Equal("6", ((Label)((StackLayout)((StackLayout)CustomField(page, 0).Content).Children[0]).Children[2]).Text);
            Assert.Equal(new[] { "4.5", "B" }, new[] { 0, 1 }.Select(i => ((Label)GroupRow(CustomField(page, 1), i).Children[2]).Text));
        }

        [Fact]
        public void AVisitIsAddedWhenNoCustomFieldsAreStored()
        {
            Start();
            using (var db = new DoctorDatabaseContext())
            {
                // An empty definitions string leaves CustomFieldsStack with no children, and a
                // visit can still be saved.
                db.DatabaseInforamtion.Single().CutomFields = "";
                db.SaveChanges();
            }
            var page = Show(new VisitsPage(1, DisplayMode.Add));
            Assert.Empty(Get<StackLayout>(page, "CustomFieldsStack").Children);
            Get<Button>(page, "SaveAll").SendClicked();
            Assert.Single(Rows());
        }

        [Fact]
        public void PhotosTakenBeforeAndAfterSavingBecomeTheVisitsAttachments()
        {
            Start();
            // Sets the image file that the media plugin's photo call gives the page.
            Plugin.Media.CrossMedia.ImageFile = Path.Combine(folder, "camera.jpg");
            File.WriteAllText(Plugin.Media.CrossMedia.ImageFile, "");
            var page = Show(new VisitsPage(1, DisplayMode.Add));
            Grid images = Get<Grid>(page, "ImgsGrid2");
            // The take-photo button is the sibling just before the image grid in that grid's
            // parent stack.
            var takePhoto = (Button)((StackLayout)images.Parent).Children[((StackLayout)images.Parent).Children.IndexOf(images) - 1];

            takePhoto.SendClicked();
            Get<Button>(page, "SaveAll").SendClicked();
            // One photo is taken before the visit exists and one after, and both must end up on
            // visit 1.
            takePhoto.SendClicked();

            using (var db = new DoctorDatabaseContext())
                Assert.Equal(new[] { "1.jpg", "2.jpg" }, db.VisitsAttachments.Where(x => x.VisitId == 1).OrderBy(x => x.Id).Select(x => x.FileName));
            Assert.True(File.Exists(Path.Combine(folder, "1", "2.jpg")));
            // The two images sit in grid columns 0 and 1.
            Assert.Equal(new[] { 0, 1 }, images.Children.Select(Grid.GetColumn));
        }

        [Fact]
        public async Task DeletingAVisitRemovesItsAttachmentRowsAndFiles()
        {
            var first = new Visitors { DateOfVisiting = DateTime.Today };
            first.VisitsAttachments.Add(new VisitsAttachments { FileName = "1.jpg" });
            var second = new Visitors { DateOfVisiting = DateTime.Today };
            second.VisitsAttachments.Add(new VisitsAttachments { FileName = "2.jpg" });
            Start(first, second);
            var page = Show(new VisitsPage(1, DisplayMode.PreviousInfo));

            // Sets the answer the device gives to the next confirmation prompt.
            TestDevice.Answer(true);
            ((IMenuItemController)page.ToolbarItems.Single(x => x.Text == "Delete")).Activate();
            // The delete runs asynchronously, so this polls up to 250 times at 20 ms each (about 5
            // s) until one row remains. If it never does, the asserts below fail.
            for (int i = 0; i < 250 && Rows().Length != 1; i++)
                await Task.Delay(20);

            // Only the shown visit (id 1) is deleted, and visit 2 with its file and attachment row
            // remains.
            Assert.Equal(2, Assert.Single(Rows()).Id);
            Assert.False(File.Exists(Path.Combine(folder, "1", "1.jpg")));
            Assert.True(File.Exists(Path.Combine(folder, "1", "2.jpg")));
            using (var db = new DoctorDatabaseContext())
                Assert.Equal("2.jpg", db.VisitsAttachments.Single().FileName);
        }
    }
}
