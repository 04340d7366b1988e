/*
 * Handles the save and cancel actions for editing a patient's chronic diseases on the medical
 * history page. Cancel drops the edit; save checks the free-text box, replaces the patient's
 * disease rows, updates only the other-chronic column and rebuilds the summary label. Both remove
 * the buttons layout and show the summary again.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace DrareTor.Pages
{
    #region Xaml
    /// <summary>
    /// Xmal binding to the Medical History variables
    /// </summary>
	public partial class MedicalHistory : ContentPage
	{
        /// <summary>
        /// Removes the edit buttons and shows the chronic diseases summary again without saving.
        /// </summary>
        private void CancelChronicEdit(StackLayout parentView, StackLayout buttonsLayout)
        {
            parentView.Children.Remove(buttonsLayout);
            CommonTasks.ShowHideListOfControls(new List<View>() { ChronicLK }, new List<View>() { ChronicListBox, ChronicTB, ChronicError });
        }

        /// <summary>
        /// Saves the checked chronic diseases and the other chronic text of the patient.
        /// </summary>
        private void SaveChronicEdit(StackLayout parentView, StackLayout buttonsLayout)
        {
            ChronicError.IsVisible = false;
            // The error shows only when the other-chronic box is visible and empty; then nothing
            // is saved and the buttons stay.
            ChronicError.IsVisible = ChronicTB.IsVisible && StringServices.IsStringEmpty(ChronicTB.Text);
            if (ChronicError.IsVisible)
                return;

            parentView.Children.Remove(buttonsLayout);
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                // Deleting every existing row first makes the checked set replace the old one
                // instead of adding duplicates.
                db.Database.ExecuteSqlCommand("delete from ChronicDiseases where PatientId = {0}", PatientId);

                string selectedDiseases = "";
                // The last child is skipped; each row needs a label at index 0 and a checkbox at
                // 1, and row i becomes disease id i + 1, so the third row stores id 3.
                for (int i = 0; i < ChronicListBox.Children.Count - 1; i++)
                {
                    StackLayout row = ChronicListBox.Children[i] as StackLayout;
                    if ((row.Children[1] as CheckBox).IsChecked)
                    {
                        db.ChronicDiseases.Add(new ChronicDiseases() { PatientId = PatientId, DiseaseId = (short)(i + 1) });
                        selectedDiseases = string.Concat(selectedDiseases, (row.Children[0] as Label).Text, "\n");
                    }
                }

                // A stub holding only the Id is attached with just OtherChronic marked modified,
                // so no other patient column is overwritten; a hidden box stores null.
                PatientInformation patient = new PatientInformation() { Id = PatientId };
                patient.OtherChronic = ChronicTB.IsVisible ? ChronicTB.Text : null;
                db.PatientInformation.Attach(patient);
                db.Entry(patient).Property(x => x.OtherChronic).IsModified = true;
                db.SaveChanges();

                // Checked names, one per line, followed by the other text, trimmed; if nothing
                // remains the label shows NotSpecified.
                ChronicLK.Text = string.Concat(selectedDiseases, ChronicTB.IsVisible ? ChronicTB.Text : "").Trim();
                if (StringServices.IsStringEmpty(ChronicLK.Text))
                    ChronicLK.Text = NotSpecified;
            }
            CommonTasks.ShowHideListOfControls(new List<View>() { ChronicLK }, new List<View>() { ChronicListBox, ChronicTB, ChronicError });
        }
	}
	#endregion
}
