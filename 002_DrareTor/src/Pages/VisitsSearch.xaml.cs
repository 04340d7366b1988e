/*
 * Searches the stored visits for a date range and lists them in VisitsGridView, optionally
 * filtered by text in the patient name, chief complaint, diagnosis or treatment, as chosen by
 * SearchByCB. The search button runs FillGridView, which queries on a background task and, once
 * that returns, adds marital status and age text and a match summary. DetectDates_LinkClicked can
 * first set the date pickers to the span of all recorded visits. NeedToShowMenu ties the page's
 * lifecycle handlers together: leaving the page reopens the main page's menu, unless the page was
 * left by tapping a visit, which pushes that visit's page.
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
    public partial class VisitsSearch : ContentPage
    {
        /// <summary>
        /// Indexed by a patient's stored MaritalStatus value cast to int, so entry 0 stands for no
        /// status and gives an empty string. The female table differs only in its last entry.
        /// </summary>
        string[] MaritalStatusArray = { "", "Single", "Married", "Divorced", "Widower"};
        string[] MaritalStatusArrayForFemale = { "", "Single", "Married", "Divorced", "Widow"};
        /// <summary>
        /// Selects the first search field, which the search maps to the patient name, and closes
        /// the main page's menu while this page is shown.
        /// </summary>
        public VisitsSearch()
        {
            InitializeComponent();
            SearchByCB.SelectedIndex = 0;
            ApplicationSettings.MainPage.IsPresented = false;
        }

        /// <summary>
        /// Set on each appearance and cleared by Visits_Tapped, so only a leave that did not come
        /// from tapping a visit reopens the menu.
        /// </summary>
        bool NeedToShowMenu = true;

        protected override void OnAppearing()
        {
            // Re-armed here so that, after coming back from a pushed visit page, a later leave
            // reopens the menu again.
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
            // The search button and date pickers stay disabled while the first and last visit
            // dates are read, then are turned back on with those dates filled in. With no visits
            // the pickers keep their dates.
            GetVisitsBtn.IsEnabled = FromDate.IsEnabled = ToDate.IsEnabled = false;
            using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
            {
                // Casting to DateTime? makes Min and Max return null on an empty table rather than
                // throw, and the ?? then falls back to the picker's current date.
                DateTime minVisitDate = dcontext.Visitors.Min(x => (DateTime?)x.DateOfVisiting) ?? FromDate.Date;
                DateTime maxVisitDate = dcontext.Visitors.Max(x => (DateTime?)x.DateOfVisiting) ?? ToDate.Date;
                FromDate.IsEnabled = true;
                FromDate.Date = minVisitDate;
                ToDate.IsEnabled = true;
                ToDate.Date = maxVisitDate;
            }
            GetVisitsBtn.IsEnabled = true;
        }

        void GetVisitsBtn_Clicked(object sender, EventArgs e)
        {
            FillGridView();
        }

        /// <summary>
        /// Declared async void so it can await the background query and then touch the controls
        /// again on the calling thread. It reports nothing back to GetVisitsBtn_Clicked.
        /// </summary>
        async void FillGridView()
        {
            // Set inside the background task and read after the await to build the match summary.
            int TotalVisitsCount = 0;
            // The search text is captured before the task starts, so the query uses the text as it
            // was when the search began.
            string SearchText = SearchInVisitsTB.Text;
            // A reversed range is swapped in the pickers themselves. For example, From on the 10th
            // and To on the 5th become 5th to 10th, so the query covers those days instead of
            // matching nothing.
            if(FromDate.Date > ToDate.Date)
            {
                DateTime tmpDate = FromDate.Date;
                FromDate.Date = ToDate.Date;
                ToDate.Date = tmpDate;
            }
            DateTime FromDateTemp = FromDate.Date + new TimeSpan(0, 0, 0);
            DateTime ToDateTemp = ToDate.Date + new TimeSpan(0, 0, 0);
            // The upper bound is midnight after the end day, compared with <, so visits at any
            // time on the end day match. For example, an end day D gives a bound of D+1 00:00, so
            // a visit on D at 18:30 matches, and one stamped D+1 00:00 (a visit of the next day)
            // does not.
            ToDateTemp = ToDateTemp.AddDays(1);
            // The button stays disabled with a wait caption until the results are shown, which
            // stops a second search from starting meanwhile.
            GetVisitsBtn.Text = "Please wait ..";
            GetVisitsBtn.IsEnabled = false;
            // Starts empty so that every path, including an unknown search field, leaves a list
            // whose Count can be read later.
            var visits = new System.Collections.Generic.List<GetVisitsModel>();
            await System.Threading.Tasks.Task.Run(() =>
            {
                using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
                {
                    // Counts every visit, regardless of date or text, as the base for the
                    // percentage in the summary.
                    TotalVisitsCount = dcontext.Visitors.Count();

                    if (!StringServices.IsStringEmpty(SearchText))
                    {
                        // The combo's index picks the matched field: 0 for the patient name, 1 for
                        // chief complaint, 2 for diagnosis and 3 for treatment. The matching
                        // lowercases both sides, so it ignores case.
                        switch (SearchByCB.SelectedIndex)
                        {
                            case 0:
                                {
                                    // Each match is projected into a GetVisitsModel. Gender 1
                                    // becomes "Male" and any other value "Female". A null
                                    // treatment becomes an empty string, and others are trimmed.
                                    // ContactInfo is true when any of job, address or phone is
                                    // non-empty. Results come newest id first.
                                    visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp
                                    && x.DateOfVisiting < ToDateTemp.Date && x.PatientInformation.Name.ToLower().Contains(SearchText.ToLower())).Select(x => new GetVisitsModel()
                                    {
                                        VisitId = x.Id,
                                        PatientId = x.PatientId,
                                        Name = x.PatientInformation.Name,
                                        BirthDate = x.PatientInformation.BirthDate,
                                        Gender = x.PatientInformation.Gender == 1 ? "Male" : "Female",
                                        MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                        Address = x.PatientInformation.Address,
                                        PhoneNumber = x.PatientInformation.PhoneNumber,
                                        Job = x.PatientInformation.Job,
                                        ChiefComplaint = x.ChiefComplaint,
                                        Diagnosis = x.Diagnosis,
                                        Treatment = x.Treatment == null ? "" : x.Treatment.Trim(),
                                        DateOfVisiting = x.DateOfVisiting.ToString(ApplicationProperties.DateFormat()),
                                        ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                    }).OrderByDescending(x => x.VisitId).ToList();
                                    break;
                                }
                            case 1:
                                {
                                    visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp
                                    && x.DateOfVisiting < ToDateTemp.Date && x.ChiefComplaint.ToLower().Contains(SearchText.ToLower())).Select(x => new GetVisitsModel()
                                    {
                                        VisitId = x.Id,
                                        PatientId = x.PatientId,
                                        Name = x.PatientInformation.Name,
                                        BirthDate = x.PatientInformation.BirthDate,
                                        Gender = x.PatientInformation.Gender == 1 ? "Male" : "Female",
                                        MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                        Address = x.PatientInformation.Address,
                                        PhoneNumber = x.PatientInformation.PhoneNumber,
                                        Job = x.PatientInformation.Job,
                                        ChiefComplaint = x.ChiefComplaint,
                                        Diagnosis = x.Diagnosis,
                                        Treatment = x.Treatment == null ? "" : x.Treatment.Trim(),
                                        DateOfVisiting = x.DateOfVisiting.ToString(ApplicationProperties.DateFormat()),
                                        ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                    }).OrderByDescending(x => x.VisitId).ToList();
                                    break;
                                }
                            case 2:
                                {
                                    visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp
                                    && x.DateOfVisiting < ToDateTemp.Date && x.Diagnosis.ToLower().Contains(SearchText.ToLower())).Select(x => new GetVisitsModel()
                                    {
                                        VisitId = x.Id,
                                        PatientId = x.PatientId,
                                        Name = x.PatientInformation.Name,
                                        BirthDate = x.PatientInformation.BirthDate,
                                        Gender = x.PatientInformation.Gender == 1 ? "Male" : "Female",
                                        MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                        Address = x.PatientInformation.Address,
                                        PhoneNumber = x.PatientInformation.PhoneNumber,
                                        Job = x.PatientInformation.Job,
                                        ChiefComplaint = x.ChiefComplaint,
                                        Diagnosis = x.Diagnosis, Treatment = x.Treatment == null ? "" : x.Treatment.Trim(),
                                        DateOfVisiting = x.DateOfVisiting.ToString(ApplicationProperties.DateFormat()),
                                        ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                    }).OrderByDescending(x => x.VisitId).ToList();
                                    break;
                                }
                            case 3:
                                {
                                    visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp
                                    && x.DateOfVisiting < ToDateTemp.Date && x.Treatment.ToLower().Contains(SearchText.ToLower())).Select(x => new GetVisitsModel()
                                    {
                                        VisitId = x.Id,
                                        PatientId = x.PatientId,
                                        Name = x.PatientInformation.Name,
                                        BirthDate = x.PatientInformation.BirthDate,
                                        Gender = x.PatientInformation.Gender == 1 ? "Male" : "Female",
                                        MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                        Address = x.PatientInformation.Address,
                                        PhoneNumber = x.PatientInformation.PhoneNumber,
                                        Job = x.PatientInformation.Job,
                                        ChiefComplaint = x.ChiefComplaint,
                                        Diagnosis = x.Diagnosis,
                                        Treatment = x.Treatment == null ? "" : x.Treatment.Trim(),
                                        DateOfVisiting = x.DateOfVisiting.ToString(ApplicationProperties.DateFormat()),
                                        ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                    }).OrderByDescending(x => x.VisitId).ToList();
                                    break;
                                }
                            // Any other index leaves the list empty, so the summary reports zero
                            // matches.
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // With no search text, every visit in the range is listed. Unlike the
                        // filtered branches, treatment is copied as stored, without trimming or
                        // null replacement.
                        visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp
                        && x.DateOfVisiting < ToDateTemp.Date).Select(x => new GetVisitsModel()
                        {
                            VisitId = x.Id,
                            PatientId = x.PatientId,
                            Name = x.PatientInformation.Name,
                            BirthDate = x.PatientInformation.BirthDate,
                            Gender = x.PatientInformation.Gender == 1 ? "Male" : "Female",
                            MaritalStatusShort = x.PatientInformation.MaritalStatus,
                            Address = x.PatientInformation.Address,
                            PhoneNumber = x.PatientInformation.PhoneNumber,
                            Job = x.PatientInformation.Job,
                            ChiefComplaint = x.ChiefComplaint,
                            Diagnosis = x.Diagnosis,
                            Treatment = x.Treatment,
                            DateOfVisiting = x.DateOfVisiting.ToString(ApplicationProperties.DateFormat()),
                            ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                        }).OrderByDescending(x => x.VisitId).ToList();
                    }
                }
            });
            if (visits.Count != 0)
            {
                for (int i = 0; i < visits.Count; i++)
                {
                    // A null status gives an empty string. Otherwise the table follows the Gender
                    // text set in the query. For example, status 4 gives "Widower" for "Male" and
                    // "Widow" for "Female".
                    visits[i].MaritalStatus = visits[i].MaritalStatusShort == null ? "" : visits[i].Gender == "Male" ? MaritalStatusArray[(int)visits[i].MaritalStatusShort] : MaritalStatusArrayForFemale[(int)visits[i].MaritalStatusShort];
                }

                // The NeedFullAge setting chooses which TimeServices formatter turns each birth
                // date into BirthDateString.
                if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                {
                    visits.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                }
                else
                {
                    visits.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));
                }
            }
            // An empty result clears the grid by setting its source to null rather than an empty
            // list.
            VisitsGridView.ItemsSource = visits.Count == 0 ? null : visits;
            TotalMatchesLabel.IsVisible = true;
            // The percentage is matches over all visits, to two decimals. For example, 3 matches
            // from 8 visits gives 3 × 100 / 8 = 37.5, shown as "37.50%". The zero check avoids 0 /
            // 0, which would give NaN when there are no visits.
            TotalMatchesLabel.Text = $"Matches: {visits.Count} from {TotalVisitsCount} (" + string.Format("{0:0.00}", TotalVisitsCount == 0 ? 0 : ((visits.Count * 100D) / TotalVisitsCount)) + "%)";
            GetVisitsBtn.Text = "Search";
            GetVisitsBtn.IsEnabled = true;
            if (visits.Count != 0)
            {
                // Scrolls back to the first row, the highest visit id, so a new search starts at
                // the top of the list.
                VisitsGridView.ScrollTo(visits.First(), ScrollToPosition.Start, true);
            }
        }

        async void Visits_Tapped(object sender, EventArgs e)
        {
            // The sender is expected to be a StackLayout in the item template whose BindingContext
            // is the tapped row's GetVisitsModel.
            long visitid = ((sender as StackLayout).BindingContext as GetVisitsModel).VisitId;
            // Cleared before the push, because the push makes OnDisappearing run, and the menu
            // should then stay closed while the visit page is shown.
            NeedToShowMenu = false;
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(new VisitsPage(visitid, DisplayMode.Details));
        }
    }
}
