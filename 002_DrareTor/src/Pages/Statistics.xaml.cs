/*
 * Shows counts and cost totals for patients, visits and operations in a chosen date range. The
 * counting runs on a background task with its own database context, and the labels are written
 * back on the UI thread once it completes. Patient counts cover all patients, while visit and
 * operation figures are limited to the range. The link handler fills the pickers with the earliest
 * and latest visit dates.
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
    public partial class Statistics : ContentPage
    {
        public Statistics()
        {
            InitializeComponent();
            // The NeedOperations setting only hides the operations labels; the operation figures
            // are still computed.
            OperationsStack.IsVisible = ApplicationProperties.IsPropertyChecked("NeedOperations");
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnDisappearing()
        {
            ApplicationSettings.MainPage.IsPresented = true;
            base.OnDisappearing();
        }

        void DetectDates_LinkClicked(object sender, EventArgs args)
        {
            GetStatisticsBtn.IsEnabled = FromDate.IsEnabled = ToDate.IsEnabled = false;
            using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
            {
                // The nullable cast makes Min and Max return null on an empty table, and the ??
                // then keeps the picker's current date.
                DateTime minVisitDate = dcontext.Visitors.Min(x => (DateTime?)x.DateOfVisiting) ?? FromDate.Date;
                DateTime maxVisitDate = dcontext.Visitors.Max(x => (DateTime?)x.DateOfVisiting) ?? ToDate.Date;
                FromDate.IsEnabled = true;
                FromDate.Date = minVisitDate;
                ToDate.IsEnabled = true;
                ToDate.Date = maxVisitDate;
            }
            GetStatisticsBtn.IsEnabled = true;
        }

        async void GetStatisticsBtn_Clicked(object sender, EventArgs e)
        {
            // A reversed range is swapped in the pickers themselves before the query runs.
            if (FromDate.Date > ToDate.Date)
            {
                DateTime tmpDate = FromDate.Date;
                FromDate.Date = ToDate.Date;
                ToDate.Date = tmpDate;
            }
            // From the start of the first day up to (not including) midnight after the last day, as in VisitsSearch.
            DateTime FromDateTemp = FromDate.Date;
            DateTime ToDateTemp = ToDate.Date.AddDays(1);
            GetStatisticsBtn.Text = "Please wait ..";
            GetStatisticsBtn.IsEnabled = false;
            int Patients = 0, Males = 0, Females = 0, Visits = 0, FreeVisits = 0, ReviewVisits = 0, Operations = 0;
            double? VisitsCost = 0, OperationsCost = 0;
            await System.Threading.Tasks.Task.Run(() =>
            {
                using (DoctorDatabaseContext dcontext = new DoctorDatabaseContext())
                {
                    // These three counts ignore the date range. Only genders 1 and 2 are counted
                    // separately, so Males + Females can be less than Patients.
                    Patients = dcontext.PatientInformation.Count();
                    Males = dcontext.PatientInformation.Count(x => x.Gender == (int)Gender.Male);
                    Females = dcontext.PatientInformation.Count(x => x.Gender == (int)Gender.Female);
                    // The filtered query is reused for each count and sum, so every visit figure
                    // covers the same range.
                    var visits = dcontext.Visitors.Where(x => x.DateOfVisiting >= FromDateTemp && x.DateOfVisiting < ToDateTemp);
                    Visits = visits.Count();
                    // Only visits flagged true are counted; false or empty flags are not.
                    FreeVisits = visits.Count(x => x.IsVisitFree == true);
                    ReviewVisits = visits.Count(x => x.IsVisitReview == true);
                    VisitsCost = visits.Sum(x => x.Cost);
                    var operations = dcontext.Operations.Where(x => x.OperationDate >= FromDateTemp && x.OperationDate < ToDateTemp);
                    Operations = operations.Count();
                    OperationsCost = operations.Sum(x => x.Cost);
                }
            });
            PatientsLabel.Text = "Patients: " + Patients;
            MalesLabel.Text = "Male patients: " + Males;
            FemalesLabel.Text = "Female patients: " + Females;
            VisitsLabel.Text = "Visits: " + Visits;
            FreeVisitsLabel.Text = "Free visits: " + FreeVisits;
            ReviewVisitsLabel.Text = "Review visits: " + ReviewVisits;
            // Each total is written with its default string form, with no currency or rounding
            // format.
            VisitsCostLabel.Text = "Total cost of visits: " + VisitsCost;
            OperationsLabel.Text = "Operations: " + Operations;
            OperationsCostLabel.Text = "Total cost of operations: " + OperationsCost;
            // Resets the button text and re-enables it after the background query has returned.
            GetStatisticsBtn.Text = "Show statistics";
            GetStatisticsBtn.IsEnabled = true;
        }
    }
}
