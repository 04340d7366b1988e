using DrareTor.Database;
using DrareTor.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    /// <summary>
    /// Medical History page for the doctor to view or edit
    /// the patient contraceptive information and notes.
    /// </summary>
    public partial class MedicalHistory : ContentPage
    {
        /// <summary>
        /// When contraceptive label is clicked, it gets hidden and is replaced by an entry box, save and cancel button which
        /// will containe the text of the previous label, it should the user press cancel then it goes back to the orignal label 
        ///  and doesn't show the box, otherwise when the save button is pressed then it saves the information and closes the 
        /// entry box and save and cancel buttons, and shows the label again containing the string typed in.
        /// </summary>
        private void Contraceptive_Clicked(object sender, EventArgs e)
        {
            // If clicked then it's already edit mode, so do not do anything.
            if (ContraceptiveTB.IsVisible)
            {
                // This early return keeps a second tap from adding another row of save and cancel
                // buttons while one is already shown.
                return;
            }

            // We need to crate an entry box to edit.
            ContraceptiveTB.Text = ContraceptiveLK.Text != NotSpecified ? ContraceptiveLK.Text : null;
            CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { ContraceptiveTB },
                new System.Collections.Generic.List<View>() { ContraceptiveLK });

            // The buttons are created again on every edit and their handlers capture this layout,
            // so removing the layout from its parent also takes the handlers out of use.
            var buttonLayout = CommonTasks.ContainerStackLayout();
            var saveButton = CommonTasks.SaveButtonView();
            var cancelButton = CommonTasks.CancelButtonView();

            buttonLayout.Children.Add(saveButton);
            buttonLayout.Children.Add(cancelButton);

            // The label must sit directly inside a StackLayout; otherwise the cast gives null and
            // the next line throws.
            var ParentView = ContraceptiveLK.Parent as StackLayout;
            ParentView.Children.Add(buttonLayout);

            ContraceptiveTB.Focus();

            //If cancel button pressed then keep the text the same and show the label again.
            cancelButton.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(buttonLayout);
                CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { ContraceptiveLK },
                new System.Collections.Generic.List<View>() { ContraceptiveTB });
            };

            saveButton.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // The buttons are removed before the database write, so if SaveChanges throws, the
                // label already shows the new text while the entry box stays visible.
                ParentView.Children.Remove(buttonLayout);

                ContraceptiveLK.Text = StringServices.IsStringEmpty(ContraceptiveTB.Text) ? NotSpecified : ContraceptiveTB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // A blank entry is stored as null, while the label shows NotSpecified, so the
                    // label text and the stored value differ for empty input.
                    var patientInfo = new PatientInformation { Id = PatientId, Contraceptive = StringServices.IsStringEmpty(ContraceptiveTB.Text) ? null : ContraceptiveTB.Text };
                    // Attaching a stub that holds only the Id and marking just this property
                    // modified makes SaveChanges issue an UPDATE of this one column for that Id,
                    // with no read first; the other columns of the row are left as they are.
                    context.PatientInformation.Attach(patientInfo);
                    context.Entry(patientInfo).Property(x => x.Contraceptive).IsModified = true;
                    context.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { ContraceptiveLK },
                new System.Collections.Generic.List<View>() { ContraceptiveTB });
            };
        }

        private void NotesChange_LinkClicked(object sender, EventArgs e)
        {
            // If clicked then it's already edit mode, so do not do anything.
            if (NotesTB.IsVisible)
            {
                return;
            }

            // We need to crate an entry box to edit.
            NotesTB.Text = NotesLK.Text != NotSpecified ? NotesLK.Text : null;
            CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { NotesTB },
                new System.Collections.Generic.List<View>() { NotesLK });

            var buttonLayout = CommonTasks.ContainerStackLayout();
            var saveButton = CommonTasks.SaveButtonView();
            var cancelButton = CommonTasks.CancelButtonView();


            buttonLayout.Children.Add(saveButton);
            buttonLayout.Children.Add(cancelButton);

            var ParentView = NotesLK.Parent as StackLayout;
            ParentView.Children.Add(buttonLayout);

            NotesTB.Focus();

            //If cancel button pressed then keep the text the same and show the label again.
            cancelButton.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(buttonLayout);
                CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { NotesLK },
                new System.Collections.Generic.List<View>() { NotesTB });
            };

            saveButton.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(buttonLayout);

                NotesLK.Text = StringServices.IsStringEmpty(NotesTB.Text) ? NotSpecified : NotesTB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // Same pattern as the contraceptive save: only the Notes column of the row
                    // with PatientId is updated, and a blank entry is stored as null.
                    var patientInfo = new PatientInformation { Id = PatientId, Notes = StringServices.IsStringEmpty(NotesTB.Text) ? null : NotesTB.Text };
                    context.PatientInformation.Attach(patientInfo);
                    context.Entry(patientInfo).Property(x => x.Notes).IsModified = true;
                    context.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new System.Collections.Generic.List<View>() { NotesLK },
                new System.Collections.Generic.List<View>() { NotesTB });
            };
        }
    } 
}
