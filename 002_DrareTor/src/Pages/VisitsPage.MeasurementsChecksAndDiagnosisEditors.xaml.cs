/*
 * Provides inline editors for one visit's weight, height, BMI, required check, imaging tests,
 * result of required check and diagnosis. Each of the seven editor handlers hides a read-only
 * label (…LK) and shows its entry (…TB). It appends a freshly built Save/Cancel row to an
 * enclosing StackLayout and wires handlers onto those new buttons. Cancel removes the row and
 * restores the label, while Save validates where needed, updates the label, persists that single
 * field for the row whose Id is VisitId, and restores the label. Each save opens its own
 * DoctorDatabaseContext and writes either through an attached stub entity or a raw SQL UPDATE.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        /// <summary>
        /// Opens the weight editor; the row and both button handlers live only until Save or Cancel
        /// removes the row.
        /// </summary>
        private void Weight_Clicked(object sender, EventArgs e)
        {
            // The visible entry marks an editor as already open, so a second tap adds no second
            // Save/Cancel row or duplicate handlers.
            if (WeightTB.IsVisible) return;

            // The NotSpecified placeholder maps to null, so the entry starts empty instead of
            // holding the placeholder text as a value.
            WeightTB.Text = (WeightLK.Text != NotSpecified) ? WeightLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { WeightTB }, new List<View>() { WeightLK });

            // The buttons are new on every open, so the lambdas below die with them and never need
            // unsubscribing.
            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            // The label's grandparent must be a StackLayout; otherwise the as-cast yields null and
            // the Add below throws.
            StackLayout ParentView = WeightLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(SaveCancel);
            WeightTB.Focus();

            // Cancel leaves the database and label untouched; the typed text is simply overwritten
            // from the label on the next open. It also hides any parse error left from a failed
            // Save.
            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { WeightLK }, new List<View>() { WeightTB, WeightError });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                // Empty text is accepted and means "clear the value"; any other text must parse,
                // e.g. "72.5" gives 72.5, while "abc" shows WeightError and leaves the editor and
                // its row open for correction.
                double result = 0;
                if (!StringServices.IsStringEmpty(WeightTB.Text) && !double.TryParse(WeightTB.Text, out result))
                {
                    WeightError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(SaveCancel);
                WeightLK.Text = StringServices.IsStringEmpty(WeightTB.Text) ? NotSpecified : WeightTB.Text;
                // A stub carrying only Id is attached and only Weight is flagged modified, so
                // SaveChanges issues an UPDATE of that one column without loading the row; if no
                // row has that Id, EF Core throws DbUpdateConcurrencyException.
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    // On empty text the leftover 0 in result is ignored and NULL is stored.
                    var visit = new Visitors { Id = VisitId, Weight = (StringServices.IsStringEmpty(WeightTB.Text)) ? (double?)null : result };
                    _db.Visitors.Attach(visit);
                    _db.Entry(visit).Property(x => x.Weight).IsModified = true;
                    _db.SaveChanges();
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { WeightLK }, new List<View>() { WeightTB, WeightError });
            };
        }

        /// <summary>
        /// Same flow as Weight_Clicked, applied to HeightTB, HeightLK, HeightError and the Height
        /// column.
        /// </summary>
        private void Height_Clicked(object sender, EventArgs e)
        {
            if (HeightTB.IsVisible) return;

            HeightTB.Text = (HeightLK.Text != NotSpecified) ? HeightLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { HeightTB }, new List<View>() { HeightLK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            StackLayout ParentView = HeightLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(SaveCancel);
            HeightTB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { HeightLK }, new List<View>() { HeightTB, HeightError });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                double result = 0;
                if (!StringServices.IsStringEmpty(HeightTB.Text) && !double.TryParse(HeightTB.Text, out result))
                {
                    HeightError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(SaveCancel);
                HeightLK.Text = StringServices.IsStringEmpty(HeightTB.Text) ? NotSpecified : HeightTB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    var visit = new Visitors { Id = VisitId, Height = (StringServices.IsStringEmpty(HeightTB.Text)) ? (double?)null : result };
                    _db.Visitors.Attach(visit);
                    _db.Entry(visit).Property(x => x.Height).IsModified = true;
                    _db.SaveChanges();
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { HeightLK }, new List<View>() { HeightTB, HeightError });
            };
        }

        /// <summary>
        /// Same flow as Weight_Clicked for BMI; the entry may be overwritten by
        /// HeightWeightTB_TextChanged while open, and the user can still edit it before saving.
        /// </summary>
        private void BMI_Clicked(object sender, EventArgs e)
        {
            if (BMITB.IsVisible) return;

            BMITB.Text = (BMILK.Text != NotSpecified) ? BMILK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { BMITB }, new List<View>() { BMILK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            StackLayout ParentView = BMILK.Parent.Parent as StackLayout;
            ParentView.Children.Add(SaveCancel);
            BMITB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { BMILK }, new List<View>() { BMITB, BMIError });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                double result = 0;
                // Whatever the entry holds at Save time, typed or computed, is what gets parsed
                // and stored.
                if (!StringServices.IsStringEmpty(BMITB.Text) && !double.TryParse(BMITB.Text, out result))
                {
                    BMIError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(SaveCancel);
                BMILK.Text = StringServices.IsStringEmpty(BMITB.Text) ? NotSpecified : BMITB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    var visit = new Visitors { Id = VisitId, BMI = (StringServices.IsStringEmpty(BMITB.Text)) ? (double?)null : result };
                    _db.Visitors.Attach(visit);
                    _db.Entry(visit).Property(x => x.BMI).IsModified = true;
                    _db.SaveChanges();
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { BMILK }, new List<View>() { BMITB, BMIError });
            };
        }

        /// <summary>
        /// Recomputes BMI as weight divided by height squared, reading both entries whichever one
        /// raised the event.
        /// </summary>
        private void HeightWeightTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Nothing is computed until both entries hold text, so the BMI entry keeps its old
            // value while either is blank.
            if (StringServices.IsStringEmpty(WeightTB.Text) || StringServices.IsStringEmpty(HeightTB.Text))
                return;

            double weight, height;
            // Unparsable text or a zero in either entry leaves BMITB unchanged; a zero height
            // would otherwise give an infinite result.
            if (!double.TryParse(WeightTB.Text, out weight) || !double.TryParse(HeightTB.Text, out height) || weight == 0 || height == 0)
                return;

            // Example: weight 70 and height 1.75 give 70 / 3.0625 = 22.857…, shown as 22.86. Only
            // the entry is changed here; the label and database change only through the BMI Save.
            BMITB.Text = Math.Round((weight / (height * height)), 2).ToString();
        }

        /// <summary>
        /// Edits a free-text column whose name comes from the tapped frame, so the same handler
        /// shape can target any Visitors column the XAML binds.
        /// </summary>
        private void RequiredCheck_Clicked(object sender, EventArgs e)
        {
            // The sender must be a Frame with a non-null BindingContext, and its ToString() must
            // be the exact Visitors column name.
            var PropertyName = (sender as Frame).BindingContext.ToString();
            // Unlike the measurement editors, the Save/Cancel row goes into the tapped frame's own
            // StackLayout content.
            StackLayout ParentView = (sender as Frame).Content as StackLayout;

            if (RequiredCheckTB.IsVisible) return;

            RequiredCheckTB.Text = (RequiredCheckLK.Text != NotSpecified) ? RequiredCheckLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { RequiredCheckTB }, new List<View>() { RequiredCheckLK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            ParentView.Children.Add(SaveCancel);
            RequiredCheckTB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { RequiredCheckLK }, new List<View>() { RequiredCheckTB });
            };

            // There is no validation here; any text is stored, and empty text becomes NULL in the
            // database and NotSpecified in the label.
            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                RequiredCheckLK.Text = StringServices.IsStringEmpty(RequiredCheckTB.Text) ? NotSpecified : RequiredCheckTB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    // The {0}/{1} placeholders are passed to ExecuteSqlCommand as parameters,
                    // while the column name is concatenated into the command text, so it must be a
                    // valid column identifier.
                    if (StringServices.IsStringEmpty(RequiredCheckTB.Text))
                        _db.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "=null where Id={0}", VisitId);
                    else
                        _db.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "={0} where Id={1}", RequiredCheckTB.Text, VisitId);
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { RequiredCheckLK }, new List<View>() { RequiredCheckTB });
            };
        }

        /// <summary>
        /// Same flow as RequiredCheck_Clicked, using the ImagingTests entry and label and the
        /// column named by the frame's BindingContext.
        /// </summary>
        private void ImagingTests_Clicked(object sender, EventArgs e)
        {
            var PropertyName = (sender as Frame).BindingContext.ToString();
            StackLayout ParentView = (sender as Frame).Content as StackLayout;

            if (ImagingTestsTB.IsVisible) return;

            ImagingTestsTB.Text = (ImagingTestsLK.Text != NotSpecified) ? ImagingTestsLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { ImagingTestsTB }, new List<View>() { ImagingTestsLK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            ParentView.Children.Add(SaveCancel);
            ImagingTestsTB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { ImagingTestsLK }, new List<View>() { ImagingTestsTB });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                ImagingTestsLK.Text = StringServices.IsStringEmpty(ImagingTestsTB.Text) ? NotSpecified : ImagingTestsTB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    // Empty text clears the column to NULL; otherwise the entry's raw text is
                    // written to that column.
                    if (StringServices.IsStringEmpty(ImagingTestsTB.Text))
                        _db.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "=null where Id={0}", VisitId);
                    else
                        _db.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "={0} where Id={1}", ImagingTestsTB.Text, VisitId);
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { ImagingTestsLK }, new List<View>() { ImagingTestsTB });
            };
        }

        /// <summary>
        /// Uses the frame's content as the row host like the two handlers above, but the column is
        /// fixed, so the stub-entity update replaces raw SQL and no BindingContext is read.
        /// </summary>
        private void ResultOfRequiredCheck_Clicked(object sender, EventArgs e)
        {
            StackLayout ParentView = (sender as Frame).Content as StackLayout;

            if (ResultOfRequiredCheckTB.IsVisible) return;

            ResultOfRequiredCheckTB.Text = (ResultOfRequiredCheckLK.Text != NotSpecified) ? ResultOfRequiredCheckLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { ResultOfRequiredCheckTB }, new List<View>() { ResultOfRequiredCheckLK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            ParentView.Children.Add(SaveCancel);
            ResultOfRequiredCheckTB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                CommonTasks.ShowHideListOfControls(new List<View>() { ResultOfRequiredCheckLK }, new List<View>() { ResultOfRequiredCheckTB });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                ResultOfRequiredCheckLK.Text = StringServices.IsStringEmpty(ResultOfRequiredCheckTB.Text) ? NotSpecified : ResultOfRequiredCheckTB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    // Empty text is stored as null, matching the NotSpecified label set just
                    // before.
                    var visit = new Visitors { Id = VisitId, ResultOfRequiredCheck = (StringServices.IsStringEmpty(ResultOfRequiredCheckTB.Text)) ? null : ResultOfRequiredCheckTB.Text };
                    _db.Visitors.Attach(visit);
                    _db.Entry(visit).Property(x => x.ResultOfRequiredCheck).IsModified = true;
                    _db.SaveChanges();
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { ResultOfRequiredCheckLK }, new List<View>() { ResultOfRequiredCheckTB });
            };
        }

        /// <summary>
        /// Opens the diagnosis editor; here the row is added to the label's direct parent rather
        /// than its grandparent.
        /// </summary>
        private void Diagnosis_Clicked(object sender, EventArgs e)
        {
            if (DiagnosisTB.IsVisible) return;

            DiagnosisTB.Text = (DiagnosisLK.Text != NotSpecified) ? DiagnosisLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View>() { DiagnosisTB }, new List<View>() { DiagnosisLK });

            var SaveCancel = CommonTasks.ContainerStackLayout();
            var SaveButton = CommonTasks.SaveButtonView();
            var CancelButton = CommonTasks.CancelButtonView();
            SaveCancel.Children.Add(SaveButton);
            SaveCancel.Children.Add(CancelButton);

            // The label's direct parent must be a StackLayout, or the as-cast yields null and Add
            // throws.
            StackLayout ParentView = DiagnosisLK.Parent as StackLayout;
            ParentView.Children.Add(SaveCancel);
            DiagnosisTB.Focus();

            CancelButton.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                // Closing also hides AddDiagnosisBtn, which this handler never shows itself.
                CommonTasks.ShowHideListOfControls(new List<View>() { DiagnosisLK }, new List<View>() { DiagnosisTB, AddDiagnosisBtn });
            };

            SaveButton.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                ParentView.Children.Remove(SaveCancel);
                // Unlike the other editors, the text is shown and stored exactly as typed, with no
                // NotSpecified or null substitution, so an empty entry saves and displays as
                // empty.
                DiagnosisLK.Text = DiagnosisTB.Text;
                using (DoctorDatabaseContext _db = new DoctorDatabaseContext())
                {
                    var visit = new Visitors { Id = VisitId, Diagnosis = DiagnosisTB.Text };
                    _db.Visitors.Attach(visit);
                    _db.Entry(visit).Property(x => x.Diagnosis).IsModified = true;
                    _db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { DiagnosisLK }, new List<View>() { DiagnosisTB, AddDiagnosisBtn });
            };
        }
        private void DiagnosisTB_TextChanged(object sender, EventArgs e)
        {

        }
        private async void AddDiagnosisBtn_Click(object sender, EventArgs e)
        {

        }
    }
}
