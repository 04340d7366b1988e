/*
 * Searches operations by date range and, optionally, by a text match on the patient name, the
 * operation name or the diagnosis. Results are shown in a list, newest record first. The database
 * query runs on a background task and builds GetOperationsModel rows. The UI thread then fills in
 * the marital status text and the age text, and writes the match count against all operations.
 * Tapping a row opens that operation's details. NeedToShowMenu decides whether leaving the page
 * reopens the side menu.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OperationsSearch : ContentPage
    {
        /// <summary>
        /// Indexed by the stored MaritalStatus number, with index 0 meaning none. The male list
        /// ends in "Widower" and the female list in "Widow".
        /// </summary>
        string[] MaritalStatusArray = { "", "Single", "Married", "Divorced", "Widower"};
        string[] MaritalStatusArrayForFemale = { "", "Single", "Married", "Divorced", "Widow"};
        public OperationsSearch()
        {
            InitializeComponent();
            SearchByCB.SelectedIndex = 0;
            ApplicationSettings.MainPage.IsPresented = false;
        }

        /// <summary>
        /// Leaving the page reopens the main menu, unless an operation's details page is pushed on
        /// top.
        /// </summary>
        bool NeedToShowMenu = true;

        protected override void OnAppearing()
        {
            // Coming back from a details page restores the default, so leaving for anywhere else
            // reopens the menu.
            NeedToShowMenu = true;
        }

        protected override void OnDisappearing()
        {
            if (NeedToShowMenu)
            {
                ApplicationSettings.MainPage.IsPresented = true;
            }
            base.OnDisappearing();
        }

        void DetectDates_LinkClicked(object sender, EventArgs args)
        {
            GetOperationsBtn.IsEnabled = FromDate.IsEnabled = ToDate.IsEnabled = false;
            using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
            {
                // The cast to DateTime? lets Min return null on an empty table instead of
                // throwing. The ?? then keeps the date already in the picker.
                DateTime minOperationDate = dcontext.Operations.Min(x => (DateTime?)x.OperationDate) ?? FromDate.Date;
                DateTime maxOperationDate = dcontext.Operations.Max(x => (DateTime?)x.OperationDate) ?? ToDate.Date;
                FromDate.IsEnabled = true;
                FromDate.Date = minOperationDate;
                ToDate.IsEnabled = true;
                ToDate.Date = maxOperationDate;
            }
            GetOperationsBtn.IsEnabled = true;
        }

        void GetOperationsBtn_Clicked(object sender, EventArgs e)
        {
            FillGridView();
        }

        async void FillGridView()
        {
            int TotalOperationsCount = 0;
            string searchText = SearchInOperationsTB.Text;
            // Swapped dates are put right in the pickers too, so the user sees the range that was
            // actually searched.
            if(FromDate.Date > ToDate.Date)
            {
                DateTime tmpDate = FromDate.Date;
                FromDate.Date = ToDate.Date;
                ToDate.Date = tmpDate;
            }
            // From the start of the first day up to (not including) midnight after the last day, as in VisitsSearch.
            DateTime FromDateTemp = FromDate.Date;
            DateTime ToDateTemp = ToDate.Date.AddDays(1);
            GetOperationsBtn.Text = "Please wait ..";
            GetOperationsBtn.IsEnabled = false;
            var operations = new System.Collections.Generic.List<GetOperationsModel>();
            await System.Threading.Tasks.Task.Run(() =>
            {
                using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
                {
                    // The total counts every operation, not just those in the date range. It is
                    // the denominator of the percentage shown later.
                    TotalOperationsCount = dcontext.Operations.Count();
                    var query = dcontext.Operations.Where(x => x.OperationDate >= FromDateTemp && x.OperationDate < ToDateTemp);
                    // With no search text, every operation in the range is returned. The cases
                    // follow the order of the picker's items: name, operation name, diagnosis.
                    if (!StringServices.IsStringEmpty(searchText))
                    {
                        switch (SearchByCB.SelectedIndex)
                        {
                            case 0:
                                // Both sides are lowercased, so the match ignores case. For
                                // example, "ali" matches the name "Ali".
                                query = query.Where(x => x.PatientInformation.Name.ToLower().Contains(searchText.ToLower()));
                                break;
                            case 1:
                                query = query.Where(x => x.OperationName.ToLower().Contains(searchText.ToLower()));
                                break;
                            case 2:
                                query = query.Where(x => x.Dignosis.ToLower().Contains(searchText.ToLower()));
                                break;
                        }
                    }
                    operations = query.Select(x => new GetOperationsModel()
                    {
                        OperationId = x.Id,
                        PatientId = x.PatientId,
                        Name = x.PatientInformation.Name,
                        BirthDate = x.PatientInformation.BirthDate,
                        Gender = x.PatientInformation.Gender == (int)Gender.Male ? "Male" : "Female",
                        MaritalStatusShort = x.PatientInformation.MaritalStatus,
                        Address = x.PatientInformation.Address,
                        PhoneNumber = x.PatientInformation.PhoneNumber,
                        Job = x.PatientInformation.Job,
                        OperationName = x.OperationName,
                        Diagnosis = x.Dignosis,
                        DateOfOperation = x.OperationDate.ToString(ApplicationProperties.DateFormat()),
                        ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                    }).OrderByDescending(x => x.OperationId).ToList();
                }
            });
            if (operations.Count != 0)
            {
                for (int i = 0; i < operations.Count; i++)
                {
                    // Example: MaritalStatusShort 4 gives "Widow" for a female row and "Widower"
                    // for a male one. A null status gives an empty string.
                    operations[i].MaritalStatus = operations[i].MaritalStatusShort == null ? "" : operations[i].Gender == "Male" ? MaritalStatusArray[(int)operations[i].MaritalStatusShort] : MaritalStatusArrayForFemale[(int)operations[i].MaritalStatusShort];
                }

                // The app setting NeedFullAge chooses between the full-age text and the plain age
                // text for the birth date.
                if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                {
                    operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                }
                else
                {
                    operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));
                }
            }
            // An empty result sets ItemsSource to null, which clears the list.
            OperationsGridView.ItemsSource = operations.Count == 0 ? null : operations;
            TotalMatchesLabel.IsVisible = true;
            // Example: 3 matches out of 40 operations shows "Matches: 3 from 40 (7.50%)". With no
            // operations at all the percentage is 0, so there is no division by zero.
            TotalMatchesLabel.Text = $"Matches: {operations.Count} from {TotalOperationsCount} (" + string.Format("{0:0.00}", TotalOperationsCount == 0 ? 0 : ((operations.Count * 100D) / TotalOperationsCount)) + "%)";
            GetOperationsBtn.Text = "Search";
            GetOperationsBtn.IsEnabled = true;
            if (operations.Count != 0)
            {
                // Scrolls back to the top row after a new search.
                OperationsGridView.ScrollTo(operations.First(), ScrollToPosition.Start, true);
            }
        }

        async void Operations_Tapped(object sender, EventArgs e)
        {
            // The sender is the tapped row's StackLayout, whose BindingContext is the row's
            // GetOperationsModel.
            long operationid = ((sender as StackLayout).BindingContext as GetOperationsModel).OperationId;
            NeedToShowMenu = false;
            // The details page gets only the operation id and loads the record itself.
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new OperationsPage(operationid, DisplayMode.Details));
        }
    }
}
