/*
 * Fills the main page's list from a DoctorDatabaseContext according to the TableShowOptions index:
 * patients for index -1 or 0, visits on the ShowWhichDate day for 1, and operations on that day
 * for 2. Each branch may filter by the SearchNameTB text as a name substring, counts the matches
 * for the TotalMatches label, and then takes only the newest rows: 10 patients, or 30 visits or
 * operations. Once the rows are loaded, it fills display-only fields in memory: age text,
 * marital-status text picked by gender, and the NeedOperations flag. Finally it binds the rows to
 * one grid, hides the other two and scrolls to the top.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor
{
	public partial class MainPage : ContentPage
	{
        public void FillGridViewForDemoVersion()
        {
            // Read once before the database work and copied onto every row type below, so all
            // three branches use the same value for one refresh.
            var NeedOperations = ApplicationProperties.IsPropertyChecked("NeedOperations");

            // All queries end in ToList or Count inside this block, so rows are in memory before
            // the context is disposed and later in-memory passes do not touch it.
            using (var db = new DoctorDatabaseContext())
            {
                // Counts all patients, with no search or date filter. With 10 or more stored
                // patients FreeVersionStack is shown, so 9 hides it and 10 shows it. This is set
                // on every call, whichever table is selected.
                FreeVersionStack.IsVisible = db.PatientInformation.Count() >= 10;

                switch (TableShowOptions.SelectedIndex)
                {
                    // Index -1, meaning nothing selected in TableShowOptions, falls through to the
                    // patients view, so the patient list is the default.
                    case -1:
                    case 0:

                        List<PatientBasicInfo> Patients = new List<PatientBasicInfo>();

                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            // With no search text the patient list is unfiltered, so both the
                            // match count and InLabel are hidden rather than showing a count.
                            TotalMatches.IsVisible = InLabel.IsVisible = false;

                            // Newest 10 patients by descending Id. The operation and visit counts
                            // run as part of the same query through the navigation collections.
                            // ContactInfo is true when at least one of Job, Address or PhoneNumber
                            // is non-empty.
                            Patients = db.PatientInformation.Select(x => new PatientBasicInfo()
                            {
                                Id = x.Id,
                                Name = x.Name,
                                BirthDate = x.BirthDate,
                                Gender = x.Gender == (int)Gender.Male ? "Male" : "Female",
                                MaritalStatusShort = x.MaritalStatus,
                                Address = x.Address,
                                PhoneNumber = x.PhoneNumber,
                                Job = x.Job,
                                OperationsCount = x.Operations.Count(),
                                VisitsCount = x.Visitors.Count(),
                                ContactInfo = !(string.IsNullOrEmpty(x.Job) && string.IsNullOrEmpty(x.Address) && string.IsNullOrEmpty(x.PhoneNumber))
                            })
                           .OrderByDescending(x => x.Id).Skip(0).Take(10).ToList();
                        }
                        else
                        {
                            // The count covers every name containing the search text, while the
                            // list below keeps only 10. With 25 matches the label reads "Matches:
                            // 25" but 10 rows are shown.
                            var TotalMatchesCount = db.PatientInformation.Where(x => x.Name.Contains(SearchNameTB.Text)).Count();
                            InLabel.IsVisible = false;
                            TotalMatches.IsVisible = true;
                            TotalMatches.Text = "Matches: " + TotalMatchesCount.ToString();

                            // Same projection and ordering as the unfiltered query, restricted to
                            // names containing the search text.
                            Patients =
                            db.PatientInformation.Where(x => x.Name.Contains(SearchNameTB.Text))
                            .Select(x => new PatientBasicInfo()
                            {
                                Id = x.Id,
                                Name = x.Name,
                                BirthDate = x.BirthDate,
                                Gender = x.Gender == (int)Gender.Male ? "Male" : "Female",
                                MaritalStatusShort = x.MaritalStatus,
                                Address = x.Address,
                                PhoneNumber = x.PhoneNumber,
                                Job = x.Job,
                                OperationsCount = x.Operations.Count(),
                                VisitsCount = x.Visitors.Count(),
                                ContactInfo = !(string.IsNullOrEmpty(x.Job) && string.IsNullOrEmpty(x.Address) && string.IsNullOrEmpty(x.PhoneNumber))
                            })
                           .OrderByDescending(x => x.Id).Skip(0).Take(10)
                           .ToList();

                        }

                        // Runs after ToList because it indexes in-memory arrays. A null stored
                        // status gives "". Otherwise the stored number is the index into the male
                        // array when Gender is "Male" and into the female array for any other
                        // value, since the projection maps every non-Male gender to "Female".
                        Patients.ForEach(x =>
                            x.MaritalStatus = x.MaritalStatusShort == null ? "" :
                            x.Gender == "Male" ? MaritalStatusArray[x.MaritalStatusShort.Value] : MaritalStatusArrayForFemale[x.MaritalStatusShort.Value]);

                        // Only one of the three grids is visible after a refresh; this branch
                        // shows PatientsGridView.
                        OperationsGrid.IsVisible = VisitsGrid.IsVisible = false;
                        PatientsGridView.IsVisible = true;

                        // The NeedFullAge setting selects which TimeServices formatter turns
                        // BirthDate into the displayed BirthDateString.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                            Patients.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        else
                            Patients.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));

                        Patients.All(x => x.NeedOperations = NeedOperations);
                        // An empty result clears the grid. The else branch needs at least one row
                        // because First throws on an empty list.
                        if (Patients.Count == 0)
                            PatientsGridView.ItemsSource = null;
                        else
                        {
                            PatientsGridView.ItemsSource = Patients;
                            // Scrolls back to the first (newest) row without animation, so a new
                            // search or table switch starts at the top.
                            PatientsGridView.ScrollTo(Patients.First(), ScrollToPosition.Start, false);
                        }

                        break;
                    case 1:

                        // Visits view: only visits whose date part equals the ShowWhichDate date
                        // are listed. The time of day is ignored on both sides.
                        var Visitors = new List<VisitsBasicInfo>();

                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            var VisitorsCount = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date).Count();
                            // Unlike the patient view, the count and InLabel are shown even
                            // without search text, because the list is always limited to one day.
                            InLabel.IsVisible = TotalMatches.IsVisible = true;
                            TotalMatches.Text = "Matches: " + VisitorsCount;

                            // Newest 30 visits of the day by VisitId. OperationsCount and
                            // VisitsCount are subqueries over all operations and visits of that
                            // patient, not only the selected day. A patient with 3 visits in
                            // total, one of them today, shows VisitsCount 3.
                            Visitors = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date)
                                  .Select(x => new VisitsBasicInfo()
                                  {
                                      VisitId = x.Id,
                                      PatientId = x.PatientId,
                                      Diagnosis = x.Diagnosis,

                                      Name = x.PatientInformation.Name,
                                      BirthDate = x.PatientInformation.BirthDate,
                                      Gender = x.PatientInformation.Gender == (int)Gender.Male ? "Male" : "Female",
                                      MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                      Address = x.PatientInformation.Address,
                                      PhoneNumber = x.PatientInformation.PhoneNumber,
                                      Job = x.PatientInformation.Job,
                                      OperationsCount = db.Operations.Where(y => y.PatientId == x.PatientId).Count(),
                                      VisitsCount = db.Visitors.Where(y => y.PatientId == x.PatientId).Count(),
                                      ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                  })
                                 .OrderByDescending(x => x.VisitId).Skip(0).Take(30).ToList();

                        }
                        else
                        {
                            // The search adds a substring test on the related patient's name to
                            // the same-day filter. The count may exceed the 30 rows taken below.
                            var VisitorsCount = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date
                            && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = true;
                            TotalMatches.Text = "Matches: " + VisitorsCount;

                            // Same projection, ordering and 30-row limit as the unfiltered visits
                            // query, with the name condition added.
                            Visitors =
                           db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date
                           && x.PatientInformation.Name.Contains(SearchNameTB.Text))
                           .Select(x => new VisitsBasicInfo()
                           {
                               VisitId = x.Id,
                               PatientId = x.PatientId,
                               Diagnosis = x.Diagnosis,

                               Name = x.PatientInformation.Name,
                               BirthDate = x.PatientInformation.BirthDate,
                               Gender = x.PatientInformation.Gender == (int)Gender.Male ? "Male" : "Female",
                               MaritalStatusShort = x.PatientInformation.MaritalStatus,
                               Address = x.PatientInformation.Address,
                               PhoneNumber = x.PatientInformation.PhoneNumber,
                               Job = x.PatientInformation.Job,
                               OperationsCount = db.Operations.Where(y => y.PatientId == x.PatientId).Count(),
                               VisitsCount = db.Visitors.Where(y => y.PatientId == x.PatientId).Count(),
                               ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                           })
                            .OrderByDescending(x => x.VisitId).Skip(0).Take(30).ToList();

                        }
                        // Age text is filled after loading, as in the patients branch, using the
                        // same NeedFullAge choice.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                            Visitors.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        else
                            Visitors.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));

                        // Same gender-based marital-status lookup as for patients, applied to the
                        // visit rows.
                        Visitors.ForEach(x =>
                            x.MaritalStatus = x.MaritalStatusShort == null ? "" :
                            x.Gender == "Male" ? MaritalStatusArray[x.MaritalStatusShort.Value] : MaritalStatusArrayForFemale[x.MaritalStatusShort.Value]);

                        Visitors.All(x => x.NeedOperations = NeedOperations);

                        // Hides the patients and operations grids so VisitsGrid is the only one
                        // shown.
                        OperationsGrid.IsVisible = PatientsGridView.IsVisible = false;
                        VisitsGrid.IsVisible = true;

                        // Clears the grid when the day has no visits; otherwise binds the rows and
                        // scrolls to the newest visit.
                        if (Visitors.Count == 0)
                            VisitsGrid.ItemsSource = null;
                        else
                        {
                            VisitsGrid.ItemsSource = Visitors;
                            VisitsGrid.ScrollTo(Visitors.First(), ScrollToPosition.Start, false);
                        }
                        break;
                    case 2:

                        // Operations view mirrors the visits view, but filters on OperationDate
                        // and orders by OperationId.
                        var Operations = new List<OperationsBasicInfo>();

                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            // Counts all operations on the selected day for the label, independent
                            // of the 30-row limit below.
                            var TotalMatchesCount = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = true;
                            TotalMatches.Text = "Matches: " + TotalMatchesCount;

                            // OperationName comes from the operation itself and the patient fields
                            // through its PatientInformation. Both per-patient counts span all
                            // dates.
                            Operations = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date)
                                  .Select(x => new OperationsBasicInfo()
                                  {
                                      OperationId = x.Id,
                                      PatientId = x.PatientId,
                                      OperationName = x.OperationName,

                                      Name = x.PatientInformation.Name,
                                      BirthDate = x.PatientInformation.BirthDate,
                                      Gender = x.PatientInformation.Gender == (int)Gender.Male ? "Male" : "Female",
                                      MaritalStatusShort = x.PatientInformation.MaritalStatus,
                                      Address = x.PatientInformation.Address,
                                      PhoneNumber = x.PatientInformation.PhoneNumber,
                                      Job = x.PatientInformation.Job,
                                      OperationsCount = db.Operations.Where(y => y.PatientId == x.PatientId).Count(),
                                      VisitsCount = db.Visitors.Where(y => y.PatientId == x.PatientId).Count(),
                                      ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                                  })
                                 .OrderByDescending(x => x.OperationId).Skip(0).Take(30).ToList();

                        }
                        else
                        {
                            // With search text the operation must also belong to a patient whose
                            // name contains the text, on the same day.
                            var TotalMatchesCount = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date
                            && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = true;
                            TotalMatches.Text = "Matches: " + TotalMatchesCount;

                            // Same projection and limit as the unfiltered operations query, with
                            // the name condition added to the filter.
                            Operations =
                           db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date
                           && x.PatientInformation.Name.Contains(SearchNameTB.Text))
                           .Select(x => new OperationsBasicInfo()
                           {
                               OperationId = x.Id,
                               PatientId = x.PatientId,
                               OperationName = x.OperationName,

                               Name = x.PatientInformation.Name,
                               BirthDate = x.PatientInformation.BirthDate,
                               Gender = x.PatientInformation.Gender == (int)Gender.Male ? "Male" : "Female",
                               MaritalStatusShort = x.PatientInformation.MaritalStatus,
                               Address = x.PatientInformation.Address,
                               PhoneNumber = x.PatientInformation.PhoneNumber,
                               Job = x.PatientInformation.Job,
                               OperationsCount = db.Operations.Where(y => y.PatientId == x.PatientId).Count(),
                               VisitsCount = db.Visitors.Where(y => y.PatientId == x.PatientId).Count(),
                               ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) && string.IsNullOrEmpty(x.PatientInformation.Address) && string.IsNullOrEmpty(x.PatientInformation.PhoneNumber))
                           })
                            .OrderByDescending(x => x.OperationId).Skip(0).Take(30).ToList();

                        }
                        // Formats ages for the operation rows with the same NeedFullAge rule as
                        // the other branches.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                            Operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        else
                            Operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));

                        // The marital-status text uses the same null check and gender-based array
                        // choice as the other two branches.
                        Operations.ForEach(x =>
                            x.MaritalStatus = x.MaritalStatusShort == null ? "" :
                            x.Gender == "Male" ? MaritalStatusArray[x.MaritalStatusShort.Value] : MaritalStatusArrayForFemale[x.MaritalStatusShort.Value]);
                        Operations.All(x => x.NeedOperations = NeedOperations);

                        // OperationsGrid becomes the only visible grid.
                        PatientsGridView.IsVisible = VisitsGrid.IsVisible = false;
                        OperationsGrid.IsVisible = true;

                        // An empty day clears OperationsGrid. First is only called when rows
                        // exist.
                        if (Operations.Count == 0)
                            OperationsGrid.ItemsSource = null;
                        else
                        {
                            // Binds the new list and scrolls to the newest operation without
                            // animation.
                            OperationsGrid.ItemsSource = Operations;
                            OperationsGrid.ScrollTo(Operations.First(), ScrollToPosition.Start, false);
                        }
                        // After any of the three branches, only the chosen grid and its label
                        // state remain as set in that branch. An index outside -1 to 2 matches no
                        // case and leaves every grid as it was.
                        break;
                }
            }

        }
    }
}
