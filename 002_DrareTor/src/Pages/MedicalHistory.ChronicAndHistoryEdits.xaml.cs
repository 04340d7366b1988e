/*
 * Lets the user edit a patient's medical-history fields in place on the MedicalHistory page:
 * chronic diseases as a list of checkboxes plus free "other" text, and five single-text fields.
 * Each click handler swaps the read-only label for its editor. It then adds a new container with
 * Save and Cancel buttons to the label's parent layout and wires both buttons with closures that
 * remove that container and swap the views back. Save updates only the edited column of the
 * PatientInformation row for PatientId; chronic diseases are also rewritten as rows. The label
 * text NotSpecified stands for an empty value and becomes null in the editor and in the database.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DrareTor.Pages
{
    public partial class MedicalHistory : ContentPage
    {
        /// <summary>
        /// Depends on the layout of ChronicListBox. Each child except the last is a StackLayout
        /// with a Label at index 0 and a CheckBox at index 1. The last child holds a nested
        /// StackLayout whose CheckBox at index 1 is the "other" box. A disease's child index is its
        /// DiseaseId minus one.
        /// </summary>
        private void Chronic_Clicked(object sender, EventArgs e)
        {
            // If ListofChronics Is visible, will not do anything
            if (ChronicListBox.IsVisible) { return; }

            // ChronicTB joins the views passed with ChronicListBox only when saved "other" text
            // exists, so the text box comes up alongside the list just in that case.
            List<View> shownViews = new List<View>() { ChronicListBox };

            // Check previous data
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                // Loads only OtherChronic and the ids of the patient's disease rows; First throws
                // if no PatientInformation row has this PatientId.
                var preData = db.PatientInformation.Where(x => x.Id == PatientId).Select(x => new { x.OtherChronic, ChronicDiseases = x.ChronicDiseases.Select(y => y.DiseaseId).ToList() }).First();

                // Every disease box and the "other" box are unticked first, so a box ticked in a
                // cancelled edit is not shown or saved with the next one.
                for (int i = 0; i < ChronicListBox.Children.Count - 1; i++)
                    (((ChronicListBox.Children[i] as StackLayout).Children[1]) as CheckBox).IsChecked = false;
                ((((ChronicListBox.Children[ChronicListBox.Children.Count - 1]) as StackLayout).Children[0] as StackLayout).Children[1] as CheckBox).IsChecked = false;

                // Each saved DiseaseId ticks child DiseaseId - 1, so DiseaseId 3 ticks the third
                // box. Every saved id must lie between 1 and the number of disease rows, or the
                // index is out of range.
                for (int i = 0; i < preData.ChronicDiseases.Count; i++)
                {
                    (((ChronicListBox.Children[preData.ChronicDiseases[i] - 1] as StackLayout).Children[1]) as CheckBox).IsChecked = true;
                }

                // Non-empty saved "other" text ticks the "other" box and refills ChronicTB, so
                // saving again without changes writes the same text back.
                if (StringServices.IsStringEmpty(preData.OtherChronic) == false)
                {
                    (((((ChronicListBox.Children[ChronicListBox.Children.Count - 1]) as StackLayout).Children[0])
                        as StackLayout).Children[1] as CheckBox).IsChecked = true;
                    ChronicTB.Text = preData.OtherChronic;
                    shownViews.Add(ChronicTB);
                }
            }

            // ChronicLK goes in the second list while the list box (and possibly ChronicTB) goes
            // in the first.
            CommonTasks.ShowHideListOfControls(shownViews, new List<View>() { ChronicLK });

            // Each open builds a new container and new buttons, so handlers from an earlier edit
            // are never attached to these buttons. The early return above stops a second container
            // being added while the list is open.
            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = ChronicLK.Parent as StackLayout;
            // The container is appended after the label's siblings and is removed by whichever
            // button finishes the edit.
            parentView.Children.Add(container);

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                // Cancel writes nothing. Checkbox states already set stay as they are until the
                // next open unticks them and ticks the saved ones again.
                CommonTasks.ShowHideListOfControls(new List<View>() { ChronicLK }, new List<View>() { ChronicListBox, ChronicTB, ChronicError });
            };

            // Save reads the checkbox states at click time, not the states set when the list was
            // opened.
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // Check for errors and if there is, return
                ChronicError.IsVisible = false;
                // The error shows only when the "other" text box is visible and empty. A hidden
                // box never blocks saving.
                ChronicError.IsVisible = ChronicTB.IsVisible && StringServices.IsStringEmpty(ChronicTB.Text);

                // Returning before the container is removed keeps the list, the buttons and the
                // error on screen so the user can correct the text.
                if (ChronicError.IsVisible == true) { return; }
                parentView.Children.Remove(container);

                // Save Data
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    // Runs at once, before the tracked inserts below, so after SaveChanges the
                    // table holds exactly the boxes ticked now and no duplicate rows from earlier
                    // saves.
                    db.Database.ExecuteSqlCommand($"delete from ChronicDiseases where PatientId = {PatientId}");

                    // Collects the text of each ticked label followed by a newline, to rebuild the
                    // read-only summary.
                    string chronicDiseases = "";

                    for (int i = 0; i < ChronicListBox.Children.Count - 1; i++)
                    {
                        if ((((ChronicListBox.Children[i] as StackLayout).Children[1]) as CheckBox).IsChecked)
                        {
                            // The inverse of the mapping used on load: the box at index i = 2 is
                            // stored as DiseaseId 3.
                            db.ChronicDiseases.Add(new ChronicDiseases() { PatientId = PatientId, DiseaseId = (short)(i + 1) });
                            chronicDiseases += (((ChronicListBox.Children[i] as StackLayout).Children[0]) as Label).Text + "\n";
                        }

                    }

                    // A new entity carrying only the key is attached rather than loaded. With only
                    // OtherChronic marked modified, the update writes that single column and
                    // leaves the patient's other columns untouched.
                    PatientInformation pi = new PatientInformation() { Id = PatientId };
                    // A hidden text box stores null even if its Text still holds an older value.
                    pi.OtherChronic = ChronicTB.IsVisible ? ChronicTB.Text : null;

                    db.PatientInformation.Attach(pi);
                    db.Entry(pi).Property(x => x.OtherChronic).IsModified = true;

                    // A single SaveChanges sends the new disease rows and the OtherChronic update
                    // together.
                    db.SaveChanges();

                    // Change Previous Saved Data
                    ChronicLK.Text = (chronicDiseases + (ChronicTB.IsVisible ? ChronicTB.Text : "")).Trim();
                    // With nothing ticked and no other text, the summary falls back to
                    // NotSpecified.
                    if (StringServices.IsStringEmpty(ChronicLK.Text)) { ChronicLK.Text = NotSpecified; }
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { ChronicLK }, new List<View>() { ChronicListBox, ChronicTB, ChronicError });
            };
        }

        /// <summary>
        /// Edits HospitalVisit with the label-to-entry swap described above. Surgery, Fractures,
        /// FamilyHistory and DrugsAllergy repeat this shape with their own controls and column.
        /// </summary>
        private void Hospital_Clicked(object sender, EventArgs e)
        {
            // Will Only Be Visible If The Entery is Off and Normal Label Is Visable
            if (HospitalTB.IsVisible) { return; }

            // Starts the entry from what the label shows. The NotSpecified placeholder becomes
            // null so it is not edited or saved as real text.
            HospitalTB.Text = HospitalLK.Text != NotSpecified ? HospitalLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { HospitalTB }, new List<View> { HospitalLK });

            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = HospitalLK.Parent as StackLayout;
            parentView.Children.Add(container);

            // Focus is set after the entry is shown and the buttons are added.
            HospitalTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                CommonTasks.ShowHideListOfControls(new List<View> { HospitalLK }, new List<View> { HospitalTB });
            };

            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // Save has no validation here: empty text is allowed and means "not specified".
                parentView.Children.Remove(container);

                // The label is updated before the database write, so it shows the new value even
                // if SaveChanges throws.
                HospitalLK.Text = StringServices.IsStringEmpty(HospitalTB.Text) ? NotSpecified : HospitalTB.Text;

                // Save Data
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    // A key-only entity is attached, and only HospitalVisit is marked modified.
                    // The default values of the other properties are therefore never written.
                    var pi = new PatientInformation
                    {
                        Id = PatientId,
                        HospitalVisit = StringServices.IsStringEmpty(HospitalTB.Text) ? null : HospitalTB.Text
                    };

                    db.PatientInformation.Attach(pi);
                    db.Entry(pi).Property(x => x.HospitalVisit).IsModified = true;
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View> { HospitalLK }, new List<View> { HospitalTB });
            };
        }

        private void Surgery_Clicked(object sender, EventArgs e)
        {
            // Will Only Be Visible If The Entery is Off and Normal Label Is Visable
            if (SurgeryTB.IsVisible) { return; }

            // Maps NotSpecified to null, as for the hospital entry, so the entry opens empty when
            // nothing was saved.
            SurgeryTB.Text = SurgeryLK.Text != NotSpecified ? SurgeryLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { SurgeryTB }, new List<View> { SurgeryLK });

            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = SurgeryLK.Parent as StackLayout;
            parentView.Children.Add(container);

            SurgeryTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLK }, new List<View> { SurgeryTB });
            };

            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                parentView.Children.Remove(container);

                // Empty or missing text shows as NotSpecified on the label and is stored as null
                // below.
                SurgeryLK.Text = StringServices.IsStringEmpty(SurgeryTB.Text) ? NotSpecified : SurgeryTB.Text;

                // Save Data
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    var pi = new PatientInformation
                    {
                        Id = PatientId,
                        PreviousSurgery = StringServices.IsStringEmpty(SurgeryTB.Text) ? null : SurgeryTB.Text
                    };

                    db.PatientInformation.Attach(pi);
                    // Marking only PreviousSurgery as modified limits the update to that column of
                    // the patient's row.
                    db.Entry(pi).Property(x => x.PreviousSurgery).IsModified = true;
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLK }, new List<View> { SurgeryTB });
            };
        }

        private void Fractures_Clicked(object sender, EventArgs e)
        {
            // Will Only Be Visible If The Entery is Off and Normal Label Is Visable
            if (FracturesTB.IsVisible) { return; }

            // The entry is refilled from the label each time it opens, so text typed before a
            // cancel is discarded.
            FracturesTB.Text = FracturesLK.Text != NotSpecified ? FracturesLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { FracturesTB }, new List<View> { FracturesLK });

            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = FracturesLK.Parent as StackLayout;
            parentView.Children.Add(container);

            FracturesTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                // Cancel writes nothing; the label keeps its previous text.
                CommonTasks.ShowHideListOfControls(new List<View> { FracturesLK }, new List<View> { FracturesTB });
            };

            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                parentView.Children.Remove(container);

                FracturesLK.Text = StringServices.IsStringEmpty(FracturesTB.Text) ? NotSpecified : FracturesTB.Text;

                // Save Data
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    var pi = new PatientInformation
                    {
                        Id = PatientId,
                        Fractures = StringServices.IsStringEmpty(FracturesTB.Text) ? null : FracturesTB.Text
                    };

                    db.PatientInformation.Attach(pi);
                    // Only the Fractures column is updated for this PatientId.
                    db.Entry(pi).Property(x => x.Fractures).IsModified = true;
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View> { FracturesLK }, new List<View> { FracturesTB });
            };
        }

        private void FamilyHistory_Clicked(object sender, EventArgs e)
        {
            // Will Only Be Visible If The Entery is Off and Normal Label Is Visable
            if (FamilyHistoryTB.IsVisible) { return; }

            // Same prefill rule: NotSpecified becomes null in the entry.
            FamilyHistoryTB.Text = FamilyHistoryLK.Text != NotSpecified ? FamilyHistoryLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { FamilyHistoryTB }, new List<View> { FamilyHistoryLK });

            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = FamilyHistoryLK.Parent as StackLayout;
            parentView.Children.Add(container);

            FamilyHistoryTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                CommonTasks.ShowHideListOfControls(new List<View> { FamilyHistoryLK }, new List<View> { FamilyHistoryTB });
            };

            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // The container is removed first; each later step uses parentView and the controls
                // captured when the edit opened.
                parentView.Children.Remove(container);

                FamilyHistoryLK.Text = StringServices.IsStringEmpty(FamilyHistoryTB.Text) ? NotSpecified : FamilyHistoryTB.Text;

                // Save Data
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    var pi = new PatientInformation
                    {
                        Id = PatientId,
                        FamilyHistory = StringServices.IsStringEmpty(FamilyHistoryTB.Text) ? null : FamilyHistoryTB.Text
                    };

                    db.PatientInformation.Attach(pi);
                    // Only FamilyHistory is marked modified, so other history columns keep their
                    // stored values.
                    db.Entry(pi).Property(x => x.FamilyHistory).IsModified = true;
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View> { FamilyHistoryLK }, new List<View> { FamilyHistoryTB });
            };
        }

        private void DrugsAllergy_Clicked(object sender, EventArgs e)
        {
            // Will Only Be Visible If The Entery is Off and Normal Label Is Visable
            if (DrugsAllergyTB.IsVisible) { return; }

            // Prefill for the drug allergy entry, with NotSpecified becoming null.
            DrugsAllergyTB.Text = DrugsAllergyLK.Text != NotSpecified ? DrugsAllergyLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { DrugsAllergyTB }, new List<View> { DrugsAllergyLK });

            StackLayout container = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            container.Children.Add(saveBtn);
            container.Children.Add(cancelBtn);

            // Add Controls
            StackLayout parentView = DrugsAllergyLK.Parent as StackLayout;
            parentView.Children.Add(container);

            DrugsAllergyTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                parentView.Children.Remove(container);
                CommonTasks.ShowHideListOfControls(new List<View> { DrugsAllergyLK }, new List<View> { DrugsAllergyTB });
            };

            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                parentView.Children.Remove(container);

                // An empty entry shows NotSpecified and is stored as null, matching the other
                // single-text fields.
                DrugsAllergyLK.Text = StringServices.IsStringEmpty(DrugsAllergyTB.Text) ? NotSpecified : DrugsAllergyTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    var pi = new PatientInformation
                    {
                        Id = PatientId,
                        DrugsAllergy = StringServices.IsStringEmpty(DrugsAllergyTB.Text) ? null : DrugsAllergyTB.Text
                    };

                    db.PatientInformation.Attach(pi);
                    // The update touches the DrugsAllergy column alone.
                    db.Entry(pi).Property(x => x.DrugsAllergy).IsModified = true;
                    db.SaveChanges();
                }

                // Restores the read-only label and hides the entry, the same end state as Cancel.
                CommonTasks.ShowHideListOfControls(new List<View> { DrugsAllergyLK }, new List<View> { DrugsAllergyTB });
            };
        }
    }
}
