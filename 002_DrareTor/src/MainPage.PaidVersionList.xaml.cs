/*
 * Loads one page of patients, visits or operations from the local database into whichever of three
 * list views matches the selected table option. A page can either replace the list or be appended
 * to it. The offset passed in is a zero-based page index: page 0 replaces the view's items and
 * scrolls to the first row, while later pages are added to the end of the current items. Search
 * text filters by patient name, and visits and operations are also limited to the calendar day of
 * ShowWhichDate. After each query, the rows get their age text, NeedOperations flag and marital
 * status label filled in memory. The page index is kept in the shared PageOffset field.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Xamarin.Essentials.Permissions;

namespace DrareTor
{
    public partial class MainPage : ContentPage
    {

        /// <summary>
        /// Paging is Skip(Offset * PageSize).Take(PageSize) over rows sorted newest first; for
        /// example, with a PageSize of 20, Offset 2 skips 40 rows and returns rows 41 to 60.
        /// </summary>
        public void FillGridViewForPaidVersion(int Offset)
        {
            // Stored before any early return, so an empty page still records the requested offset.
            PageOffset = Offset;
            // Read once and copied onto every row of whichever mode runs below.
            var NeedOperations = ApplicationProperties.IsPropertyChecked("NeedOperations");
            // The context is disposed when the method leaves the block, including on the early
            // returns, so every query is materialized with ToList inside it.
            using (var db = new DoctorDatabaseContext())
            {
                // SelectedIndex -1 (nothing selected) is handled like 0, and any index other than
                // -1, 0, 1 or 2 returns without touching the views.
                switch (TableShowOptions.SelectedIndex)
                {
                    default:
                        return;
                    case -1:
                    case 0:
                        // Each mode hides the other two list views so that only one is visible at
                        // a time.
                        VisitsGrid.IsVisible = OperationsGrid.IsVisible = false;
                        PatientsGridView.IsVisible = true;
                        var Patients = new List<PatientBasicInfo>();
                        // With no search text, every patient is paged and the match count is
                        // hidden.
                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            InLabel.IsVisible = TotalMatches.IsVisible = TotalMatchesStack.IsVisible = false;
                            // ContactInfo is true when at least one of job, address or phone is
                            // non-empty. Sorting by Id descending puts the most recently added
                            // patients first.
                            Patients = db.PatientInformation.Select(x => new PatientBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.Job) & string.IsNullOrEmpty(x.Address) & string.IsNullOrEmpty(x.PhoneNumber)),
                            }).OrderByDescending(x => x.Id).Skip(Offset * PageSize).Take(PageSize).ToList();
                        }
                        else
                        {
                            // The count covers all matches, not just this page, and Contains
                            // matches the search text anywhere in the name.
                            var TotalMatchesCount = db.PatientInformation.Where(x => x.Name.Contains(SearchNameTB.Text)).Count();
                            // InLabel is shown only in the date-filtered visit and operation
                            // modes.
                            InLabel.IsVisible = false; ;
                            TotalMatches.IsVisible = TotalMatchesStack.IsVisible = true;
                            TotalMatches.Text = $"Matches: {TotalMatchesCount}";
                            Patients = db.PatientInformation.Where(x => x.Name.Contains(SearchNameTB.Text)).Select(x => new PatientBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.Job) & string.IsNullOrEmpty(x.Address) & string.IsNullOrEmpty(x.PhoneNumber)),
                            })
                            .OrderByDescending(x => x.Id).Skip(Offset * PageSize).Take(PageSize)
                            .ToList();
                        }
                        // Age text is computed on the materialized list. NeedFullAge chooses
                        // between the full-age format and the plain age format.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                        {
                            Patients.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        }
                        else
                        {
                            Patients.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));
                        }
                        // All treats each assignment's result as its predicate, so when
                        // NeedOperations is true every row is set, but when it is false All stops
                        // after the first row and the other rows keep their existing value.
                        Patients.All(x => x.NeedOperations = NeedOperations);
                        // A null short status becomes an empty string. Otherwise the short value
                        // indexes the male table when Gender is "Male" (the string produced by the
                        // projection) and the female table in every other case; for example, a
                        // female row with status 1 reads MaritalStatusArrayForFemale[1].
                        Patients.ForEach(x => x.MaritalStatus = x.MaritalStatusShort == null ? "" : x.Gender == "Male" ? MaritalStatusArray[(int)x.MaritalStatusShort]
                                                                                                                        : MaritalStatusArrayForFemale[(int)x.MaritalStatusShort]
                                   );
                        // Page 0 starts a fresh list, as happens after a new search or a mode
                        // switch.
                        if (Offset == 0)
                        {
                            if (Patients.Count == 0)
                            {
                                // Clearing the source removes rows left over from a previous
                                // search that now matches nothing.
                                PatientsGridView.ItemsSource = null;
                                return;
                            }
                            PatientsGridView.ItemsSource = Patients;
                            // Scrolls to the newest row without animation so a fresh result starts
                            // at the top.
                            PatientsGridView.ScrollTo(Patients.First(), ScrollToPosition.MakeVisible, false);
                        }
                        else
                        {
                            // An empty later page means there are no more rows, and the list
                            // already shown is left as is.
                            if (Patients.Count == 0)
                                return;
                            // Copies the current items into a new list and reassigns it, because
                            // adding to a plain List does not notify the view, while a new
                            // ItemsSource makes it reload. This relies on an earlier page 0 having
                            // set a List<PatientBasicInfo>.
                            var list = new List<PatientBasicInfo>((PatientsGridView.ItemsSource as List<PatientBasicInfo>));
                            list.AddRange(Patients);
                            PatientsGridView.ItemsSource = list;
                        }
                        break;
                    // Visits mode shows only visits on ShowWhichDate's day. The match count is
                    // always shown here, even without search text.
                    case 1:
                        PatientsGridView.IsVisible = OperationsGrid.IsVisible = false;
                        VisitsGrid.IsVisible = true;
                        var Visits = new List<VisitsBasicInfo>();
                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            // Only the date part is compared, so visits at any time of that day
                            // match.
                            var TotalMatchesCount = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = TotalMatchesStack.IsVisible = true;
                            TotalMatches.Text = $"Matches: {TotalMatchesCount}";
                            // Per-patient operation and visit totals are counted with subqueries
                            // on the patient id, not just for this day. Rows are sorted by visit
                            // id, newest first.
                            Visits = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date).Select(x => new VisitsBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) & string.IsNullOrEmpty(x.PatientInformation.Address) & string.IsNullOrEmpty(x.PatientInformation.PhoneNumber)),
                            }).OrderByDescending(x => x.VisitId).Skip(Offset * PageSize).Take(PageSize).ToList();
                        }
                        else
                        {
                            // With search text, a visit must match both the day and the patient
                            // name substring, and the count and page query use the same filter.
                            var TotalMatchesCount = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = TotalMatchesStack.IsVisible = true;
                            TotalMatches.Text = $"Matches: {TotalMatchesCount}";
                            Visits = db.Visitors.Where(x => x.DateOfVisiting.Date == ShowWhichDate.Date && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Select(x => new VisitsBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) & string.IsNullOrEmpty(x.PatientInformation.Address) & string.IsNullOrEmpty(x.PatientInformation.PhoneNumber)),
                            })
                            .OrderByDescending(x => x.VisitId).Skip(Offset * PageSize).Take(PageSize)
                            .ToList();
                        }
                        // The same in-memory post-processing as the patients mode: age text, the
                        // NeedOperations flag through All, and the marital status label.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                        {
                            Visits.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        }
                        else
                        {
                            Visits.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));
                        }
                        Visits.All(x => x.NeedOperations = NeedOperations);
                        Visits.ForEach(x => x.MaritalStatus = x.MaritalStatusShort == null ? "" : x.Gender == "Male" ? MaritalStatusArray[(int)x.MaritalStatusShort]
                                                                                                                        : MaritalStatusArrayForFemale[(int)x.MaritalStatusShort]
                                   );
                        // Page 0 replaces the visit list and later pages append, following the
                        // same rules as the patients mode.
                        if (Offset == 0)
                        {
                            if (Visits.Count == 0)
                            {
                                // Clears stale visits from another day or search when nothing
                                // matches.
                                VisitsGrid.ItemsSource = null;
                                return;
                            }
                            VisitsGrid.ItemsSource = Visits;
                            // Visits and operations scroll the first row to the start of the view,
                            // while patients only make it visible.
                            VisitsGrid.ScrollTo(Visits.First(), ScrollToPosition.Start, false);
                        }
                        else
                        {
                            // An empty later page leaves the current visits unchanged.
                            if (Visits.Count == 0)
                                return;
                            // Rebuilds and reassigns the list so the view picks up the appended
                            // rows. This needs ItemsSource to already hold a
                            // List<VisitsBasicInfo>.
                            var list = new List<VisitsBasicInfo>((VisitsGrid.ItemsSource as List<VisitsBasicInfo>));
                            list.AddRange(Visits);
                            VisitsGrid.ItemsSource = list;
                        }
                        break;
                    // Operations mode filters on OperationDate's day and otherwise mirrors the
                    // visits mode.
                    case 2:
                        PatientsGridView.IsVisible = VisitsGrid.IsVisible = false;
                        OperationsGrid.IsVisible = true;
                        var Operations = new List<OperationsBasicInfo>();
                        if (string.IsNullOrEmpty(SearchNameTB.Text))
                        {
                            // The count uses the same day filter as the page query, so the label
                            // reports the total for the whole day.
                            var TotalMatchesCount = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = TotalMatchesStack.IsVisible = true;
                            TotalMatches.Text = $"Matches: {TotalMatchesCount}";
                            // Patient fields come through the operation's PatientInformation
                            // navigation. The totals are counted over all of the patient's
                            // operations and visits.
                            Operations = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date).Select(x => new OperationsBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) & string.IsNullOrEmpty(x.PatientInformation.Address) & string.IsNullOrEmpty(x.PatientInformation.PhoneNumber)),
                            }).OrderByDescending(x => x.OperationId).Skip(Offset * PageSize).Take(PageSize).ToList();
                        }
                        else
                        {
                            // Combines the day filter with the name substring match for both the
                            // count and the page.
                            var TotalMatchesCount = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Count();
                            InLabel.IsVisible = TotalMatches.IsVisible = TotalMatchesStack.IsVisible = true;
                            TotalMatches.Text = $"Matches: {TotalMatchesCount}";
                            Operations = db.Operations.Where(x => x.OperationDate.Date == ShowWhichDate.Date && x.PatientInformation.Name.Contains(SearchNameTB.Text)).Select(x => new OperationsBasicInfo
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
                                ContactInfo = !(string.IsNullOrEmpty(x.PatientInformation.Job) & string.IsNullOrEmpty(x.PatientInformation.Address) & string.IsNullOrEmpty(x.PatientInformation.PhoneNumber)),
                            })
                            .OrderByDescending(x => x.OperationId).Skip(Offset * PageSize).Take(PageSize)
                            .ToList();
                        }
                        // Age text, the NeedOperations flag and the marital label are applied
                        // exactly as for patients and visits.
                        if (ApplicationProperties.IsPropertyChecked("NeedFullAge"))
                        {
                            Operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsFullAge(x.BirthDate));
                        }
                        else
                        {
                            Operations.ForEach(x => x.BirthDateString = TimeServices.GetDateAsAge(x.BirthDate));
                        }
                        Operations.All(x => x.NeedOperations = NeedOperations);
                        Operations.ForEach(x => x.MaritalStatus = x.MaritalStatusShort == null ? "" : x.Gender == "Male" ? MaritalStatusArray[(int)x.MaritalStatusShort]
                                                                                                                        : MaritalStatusArrayForFemale[(int)x.MaritalStatusShort]
                                   );
                        // Page 0 replaces the operation list and scrolls to its start, and later
                        // pages append.
                        if (Offset == 0)
                        {
                            if (Operations.Count == 0)
                            {
                                // Clears leftover operations when the day or search has no
                                // matches.
                                OperationsGrid.ItemsSource = null;
                                return;
                            }
                            OperationsGrid.ItemsSource = Operations;
                            OperationsGrid.ScrollTo(Operations.First(), ScrollToPosition.Start, false);
                        }
                        else
                        {
                            // An empty later page means the end of the day's operations.
                            if (Operations.Count == 0)
                                return;
                            // A new list with the appended page is assigned so the view reloads.
                            // This depends on an earlier page 0 having set a
                            // List<OperationsBasicInfo>.
                            var list = new List<OperationsBasicInfo>((OperationsGrid.ItemsSource as List<OperationsBasicInfo>));
                            list.AddRange(Operations);
                            OperationsGrid.ItemsSource = list;
                        }
                        break;
                }
            }
        }

    }
}
