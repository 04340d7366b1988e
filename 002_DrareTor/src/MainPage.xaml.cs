/*
 * Shows one of three lists (all patients, visits or operations), chosen with a picker and narrowed
 * by the search text and, for visits and operations, by a date. Every change to the search, picker
 * or date, and every return to the page, goes through FillGridView, which sends the free version
 * and the paid version to different fill methods. In the activated app, each list asks for the
 * next page when its last row scrolls into view. Tapping a row opens an action sheet built by
 * GetListOfPatientOptions. The free version is limited to 10 patients and to 3 visits and 3
 * operations per patient.
 */
using DrareTor.CustomControls;
using Xamarin.Forms;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using DrareTor.Pages;
using DrareTor.Database;
using System.Linq;
using Xamarin.Essentials;
using DrareTor.Models;
using System;
using System.Threading.Tasks;
using System.IO;
using DrareTor.Services;

namespace DrareTor
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Index 0 is an empty entry. The female array differs from the other only in its last
        /// entry.
        /// </summary>
        private string[] MaritalStatusArray = new string[] { "", "Single", "Married", "Divorced", "Widower" };
        private string[] MaritalStatusArrayForFemale = new string[] { "", "Single", "Married", "Divorced", "Widow" };
        /// <summary>
        /// Read by the three ItemAppearing handlers, which ask FillGridView for PageOffset + 1 when
        /// the last row appears.
        /// </summary>
        private Int32 PageOffset;
        private const Int32 PageSize = 50;
        /// <summary>
        /// Lets the submission step in OnAppearing run only on the first appearance of this page
        /// instance, not every time the user comes back to it.
        /// </summary>
        private bool RunFirstTime = true;
        /// <summary>
        /// Holds this page. OnAppearing reads its IsEnabled after the paid-version submission to
        /// decide whether activation failed.
        /// </summary>
        private MainPage CurrentPage;
        public MainPage()
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();
            CurrentPage = this;
            NavigationPage.SetHasNavigationBar(this, false);
            // The order of these items fixes the meaning of SelectedIndex: 0 is patients, 1 is
            // visits, 2 is operations. The date picker is shown only for 1 and 2.
            TableShowOptions.Items.Add("All Patients");
            TableShowOptions.Items.Add("Visits");
            TableShowOptions.Items.Add("Operations");
            ShowWhichDate.Date = DateTime.Now.Date;
            // Subscribed after the date is set to today, so that the first assignment does not
            // start a fill.
            ShowWhichDate.PropertyChanged += ShowWhichDate_PropertyChanged;
            //Subscribe to item appearing event
            if (ApplicationSettings.IsApplicationActivated())
            {
                // Scroll paging is wired only when the app is activated. Otherwise the
                // free-version banner is shown once the patient table holds 10 or more rows.
                PatientsGridView.ItemAppearing += PatientsGridView_ItemAppearing;
                VisitsGrid.ItemAppearing += VisitsGrid_ItemAppearing;
                OperationsGrid.ItemAppearing += OperationsGrid_ItemAppearing;
            }
            else
            {
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    FreeVersionStack.IsVisible = db.PatientInformation.Count() >= 10;
                }
            }
            // Selected last, after the handlers and the banner are set up, so the page opens on
            // the patients list.
            TableShowOptions.SelectedIndex = 0;
        }

        private void SearchNameTB_Completed(object sender, EventArgs e)
        {
            FillGridView();
        }
        private void ShowMenuBtn_Clicked(object sender, EventArgs e)
        {
            ApplicationSettings.MainPage.IsPresented = true;
        }
        void ShowWhichDate_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Date changes matter. A date change while the patients list is showing (date
            // picker hidden) does not refill.
            if (e.PropertyName == "Date")
                if (ShowWhichDate.IsVisible)
                    FillGridView();
        }

        void TableShowOptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // For example, choosing Operations (index 2) shows the date picker, and choosing All
            // Patients (index 0) hides it, before the list is refilled.
            ShowWhichDate.IsVisible = TableShowOptions.SelectedIndex > 0;
            FillGridView();
        }

        //Every time the form is loaded, redraw the list
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // Runs on every appearance, so edits made on pages pushed from here show up on
                // return.
                FillGridView();
                if (RunFirstTime)
                {
                    // Cleared before any await, so an appearance that happens while a submission
                    // is still running does not start a second one.
                    RunFirstTime = false;
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        // The task is created without starting, started explicitly, and then
                        // awaited.
                        Task task = new Task(SubmitFreeVersionInfo);
                        task.Start();
                        await task;
                    }
                    else
                    {
                        await Task.Run(SubmitDoctorCompleteInfo);
                        // A disabled page after submission means activation failed. The page is
                        // enabled again so the alert can be answered, then the Activation page is
                        // pushed with true and the method returns.
                        if (!CurrentPage.IsEnabled)
                        {
                            CurrentPage.IsEnabled = true;
                            await DisplayAlert("Activation invalid", "Your application activation has some errors. The application will stop at this time. Please exit from application and re-open it to activate the application.", "Ok");
                            await Navigation.PushAsync(new Pages.Activation(true));
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // OnAppearing is async void, so any exception from the fill or the submission is
                // caught here and shown as an alert rather than escaping the handler.
                await DisplayAlert("An error ocurred while running", "Error message " + ex.Message, "Ok");
            }
        }

        //Go to add patient page
        public async void AddPatientBtn_Click(object sender, EventArgs e)
        {
            // Example: with 10 patients stored, Count() >= 10 holds, so the alert and banner are
            // shown and no page is pushed. With 9, the banner is hidden and the add page opens.
            if (ApplicationSettings.IsFreeVersion())
            {
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    if (db.PatientInformation.Count() >= 10)
                    {
                        await DisplayAlert("Demo version expired", "You can't add more than 10 patients in the demo version.", "Ok");
                        FreeVersionStack.IsVisible = true;
                        return;
                    }
                    else
                    {
                        FreeVersionStack.IsVisible = false;
                    }
                }
            }

            await Navigation.PushAsync(new AddPatientPage());
        }



        //Filter the list on every keystroke on the search box
        public void SearchForPatient_TextChanged(object sender, TextChangedEventArgs e)
        {
            FillGridView();
        }


        private void PatientsGridView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as PatientBasicInfo;
            // Rows are compared by reference with the last element of the current ItemsSource.
            // Only the last row asks for more.
            if (item == (PatientsGridView.ItemsSource as List<PatientBasicInfo>).Last())
            {
                FillGridView(PageOffset + 1);
            }
        }

        /// <summary>
        /// Same paging rule as the patients list, applied to the visits list.
        /// </summary>
        private void VisitsGrid_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as VisitsBasicInfo;
            if (item == (VisitsGrid.ItemsSource as List<VisitsBasicInfo>).Last())
            {
                FillGridView(PageOffset + 1);
            }
        }

        /// <summary>
        /// Same paging rule as the patients list, applied to the operations list.
        /// </summary>
        private void OperationsGrid_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as OperationsBasicInfo;
            if (item == (OperationsGrid.ItemsSource as List<OperationsBasicInfo>).Last())
            {
                FillGridView(PageOffset + 1);
            }
        }

        private async void PatientsGridView_PatientOption(object sender, EventArgs e)
        {
            // The sender is the tapped row's StackLayout, whose BindingContext is that row's
            // PatientBasicInfo.
            var Stack = sender as StackLayout;
            long PatientId = (Stack.BindingContext as PatientBasicInfo).Id;
            var MenuOptions = GetListOfPatientOptions(PatientId);

            // A cancelled or dismissed sheet returns a value that matches no case, so nothing
            // happens.
            switch (await DisplayActionSheet("Choose what you want to do for " + (Stack.BindingContext as PatientBasicInfo).Name + "?", "Cancel", null, MenuOptions.ToArray()))
            {

                case "Edit":
                    await Navigation.PushAsync(new AddPatientPage(PatientId));
                    break;
                case "Open Medical History":
                    await Navigation.PushAsync(new Pages.MedicalHistory(PatientId));
                    break;
                case "Add Visit":
                    // Example: in the free version, a patient with 3 visits gets the alert, and
                    // break leaves the switch without opening VisitsPage. With 2 visits, the page
                    // opens.
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Visitors.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 visits for each patient in the demo version.", "Ok");
                                break;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.VisitsPage(PatientId, DisplayMode.Add));
                    break;
                case "Add Operation":
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Operations.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 operations for each patient in the demo version.", "Ok");
                                break;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.OperationsPage(PatientId, DisplayMode.Add));
                    break;
                case "Open Previous Visits":
                    await Navigation.PushAsync(new Pages.VisitsPage(PatientId, DisplayMode.PreviousInfo));
                    break;
                case "Open Previous Operations":
                    await Navigation.PushAsync(new Pages.OperationsPage(PatientId, DisplayMode.PreviousInfo));
                    break;
                case "Delete":
                    if (await DisplayAlert("Confirm Delete !", "Are you sure you want to delete the information of " + (Stack.BindingContext as PatientBasicInfo).Name + "?", "Yes", "No"))
                    {
                        using (var db = new DoctorDatabaseContext())
                        {
                            // A stub holding only the key is attached and then removed, so the row
                            // is deleted by Id without being loaded first.
                            var p = new PatientInformation { Id = PatientId };
                            db.PatientInformation.Attach(p);
                            db.PatientInformation.Remove(p);
                            db.SaveChanges();
                        }

                        // Attachments live in a folder named after the patient Id, under the path
                        // stored in the application properties. The folder and everything in it
                        // are deleted. Without that stored path, no files are touched.
                        if (Application.Current.Properties.ContainsKey("AttachmentPath"))
                        {
                            var AttachmentPath = Path.Combine(Application.Current.Properties["AttachmentPath"].ToString(), PatientId.ToString());
                            //Delete its attachment
                            if (Directory.Exists(AttachmentPath))
                            {
                                Directory.Delete(AttachmentPath, true);
                            }
                        }

                        // A new list is built and assigned, instead of removing the item in place,
                        // so the ListView is given a new ItemsSource and redraws without the
                        // deleted patient.
                        var ItemSource = new List<PatientBasicInfo>(PatientsGridView.ItemsSource as List<PatientBasicInfo>);
                        ItemSource.Remove(Stack.BindingContext as PatientBasicInfo);
                        PatientsGridView.ItemsSource = ItemSource;
                    }
                    break;
            }
        }

        private async void VisitsGrid_PatientOption(object sender, EventArgs e)
        {
            var Stack = sender as StackLayout;
            // Visit rows carry their patient's Id, so the patient actions act on that patient.
            long PatientId = (Stack.BindingContext as VisitsBasicInfo).PatientId;
            var MenuOptions = GetListOfPatientOptions(PatientId);
            // A patient is deleted from the patients list only.
            MenuOptions.Remove("Delete");

            switch (await DisplayActionSheet("Choose what you want to do for " + (Stack.BindingContext as VisitsBasicInfo).Name + "?", "Cancel", null, MenuOptions.ToArray()))
            {
                case "Edit":
                    await Navigation.PushAsync(new AddPatientPage(PatientId));
                    break;
                case "Open Medical History":
                    await Navigation.PushAsync(new Pages.MedicalHistory(PatientId));
                    break;
                case "Add Visit":
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Visitors.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 visits for each patient in the demo version.", "Ok");
                                // Return ends the handler, which has the same effect here as break
                                // would.
                                return;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.VisitsPage(PatientId, DisplayMode.Add));
                    break;
                case "Add Operation":
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Operations.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 operations for each patient in the demo version.", "Ok");
                                return;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.OperationsPage(PatientId, DisplayMode.Add));
                    break;
                case "Open Previous Visits":
                    // Unlike the patients list, this opens the tapped visit itself, by its
                    // VisitId, in Details mode.
                    await Navigation.PushAsync(new Pages.VisitsPage((Stack.BindingContext as VisitsBasicInfo).VisitId, DisplayMode.Details));
                    break;
                case "Open Previous Operations":
                    await Navigation.PushAsync(new Pages.OperationsPage(PatientId, DisplayMode.PreviousInfo));
                    break;
            }
        }

        private async void OperationsGrid_PatientOption(object sender, EventArgs e)
        {
            var Stack = sender as StackLayout;
            // Operation rows also carry their patient's Id. Delete is removed because patients are
            // deleted only from the patients list.
            long PatientId = (Stack.BindingContext as OperationsBasicInfo).PatientId;
            var MenuOptions = GetListOfPatientOptions(PatientId);
            MenuOptions.Remove("Delete");

            switch (await DisplayActionSheet("Choose what you want to do for " + (Stack.BindingContext as OperationsBasicInfo).Name + "?", "Cancel", null, MenuOptions.ToArray()))
            {
                case "Edit":
                    await Navigation.PushAsync(new AddPatientPage(PatientId));
                    break;
                case "Open Medical History":
                    await Navigation.PushAsync(new Pages.MedicalHistory(PatientId));
                    break;
                case "Add Visit":
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Visitors.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 visits for each patient in the demo version.", "Ok");
                                return;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.VisitsPage(PatientId, DisplayMode.Add));
                    break;
                case "Add Operation":
                    if (ApplicationSettings.IsFreeVersion())
                    {
                        using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                        {
                            if (db.Operations.Where(x => x.PatientId == PatientId).Count() >= 3)
                            {
                                await DisplayAlert("Demo version expired!!", "You can't add more than 3 operations for each patient in the demo version.", "Ok");
                                return;
                            }
                        }
                    }
                    await Navigation.PushAsync(new Pages.OperationsPage(PatientId, DisplayMode.Add));
                    break;
                case "Open Previous Visits":
                    await Navigation.PushAsync(new Pages.VisitsPage(PatientId, DisplayMode.PreviousInfo));
                    break;
                case "Open Previous Operations":
                    // Opens the tapped operation itself, by its OperationId, in Details mode,
                    // rather than the patient's whole operation history.
                    await Navigation.PushAsync(new Pages.OperationsPage((Stack.BindingContext as OperationsBasicInfo).OperationId, DisplayMode.Details));
                    break;
            }
        }

        private List<string> GetListOfPatientOptions(long PatientId)
        {
            // These strings must match the case labels in the three option handlers exactly, or a
            // choice does nothing. Only the patients list's handler has Delete; the other two
            // remove it.
            var MenuOptions = new List<string>() { "Edit", "Open Medical History", "Add Visit", "Add Operation", "Open Previous Visits", "Open Previous Operations", "Delete" };
            // Example: a patient with 2 visits and no operations, when NeedOperations is
            // unchecked, gets Edit, Open Medical History, Add Visit, Open Previous Visits and
            // Delete. Removing a string that is already gone does nothing.
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                if (!db.Visitors.Where(x => x.PatientId == PatientId).Any())
                    MenuOptions.Remove("Open Previous Visits");

                if (!db.Operations.Where(x => x.PatientId == PatientId).Any())
                    MenuOptions.Remove("Open Previous Operations");

                // When the operations feature is off, both operation actions are hidden, whatever
                // records exist.
                if (!ApplicationProperties.IsPropertyChecked("NeedOperations"))
                {
                    MenuOptions.Remove("Add Operation");
                    MenuOptions.Remove("Open Previous Operations");
                }
            }
            return MenuOptions;
        }
        
        /// <summary>
        /// Example: in the free version, FillGridView(0) fills the list and FillGridView(1) does
        /// nothing, so scroll paging never adds rows there. In the paid version, the offset is
        /// passed on unchanged.
        /// </summary>
        public void FillGridView(int Offset = 0)
        {
            if (ApplicationSettings.IsFreeVersion())
            {
                if (Offset == 0)
                    FillGridViewForDemoVersion();
            }
            else
            {
                FillGridViewForPaidVersion(Offset);
            }
        }
    }
}
