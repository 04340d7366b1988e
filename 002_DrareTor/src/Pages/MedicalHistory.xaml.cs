/*
 * Shows one patient's medical history and lets it be entered once, switching the page from input
 * controls to read-only labels. The constructor loads the patient with their chronic-disease
 * links, hides sections by age, gender and app settings, and goes straight to display mode if a
 * history was saved before. On save, the typed values are written to the existing patient row, the
 * ticked diseases are added as links, and ShowMedicalHistory fills the labels and hides the
 * inputs. LabelInfo_PropertyChanged then colors each label by whether it holds the NotSpecified
 * placeholder.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using static DrareTor.Services.ApplicationProperties;
using static DrareTor.Services.CommonTasks;
using static DrareTor.Services.StringServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.EntityFrameworkCore;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MedicalHistory : ContentPage
    {
        /// <summary>
        /// Placeholder for empty values; LabelInfo_PropertyChanged compares label text with it to
        /// pick a color, so both uses change together.
        /// </summary>
        const string NotSpecified = "Not specified";
        long PatientId { get; set; }
        /// <summary>
        /// Index i holds the name for DiseaseId i+1, which is also the i-th row of ChronicListBox
        /// when saving, e.g. DiseaseId 3 displays "Asthma"; the order must match the rows.
        /// </summary>
        string[] ChronicDiseasesArray = new string[] { "Hypertension", "Diabetes", "Asthma", "Epilepsy", "Arthritis", "Malignancy", "Hepatitis", "Dyslipidemia", "Chronic kidney dis", "IHD" };

        public MedicalHistory(long PatientId)
        {
            InitializeComponent();
            this.PatientId = PatientId;
            using (DoctorDatabaseContext DDC = new DoctorDatabaseContext())
            {
                // First throws if no patient has this id; Include loads the disease links that
                // ShowMedicalHistory lists.
                PatientInformation Info = DDC.PatientInformation
                    .Where(x => x.Id == PatientId)
                    .Include(x => x.ChronicDiseases)
                    .First();
                Title = $"Hx of {Info.Name}";

                // Age in years from the average year length, e.g. 3652.42 days / 365.242199 =
                // 10.0, which hides breastfeeding and milestones but keeps vaccination.
                double Age = (DateTime.Now.Subtract(Info.BirthDate).TotalDays) / 365.242199;

                List<View> ControlsToHide = new List<View>();
                // Contraceptive questions are hidden for males and for anyone under 18.
                if (Info.Gender == (int)Gender.Male || Age < 18)
                    ControlsToHide.Add(ContraceptiveFrame);
                if (Age < 18)
                {
                    ControlsToHide.Add(SmokingFrame);
                    ControlsToHide.Add(AlcoholFrame);
                }
                // The age limits are fractional and strict, so a child of 2.5 already has
                // breastfeeding hidden while one of exactly 2.0 does not.
                if (Age > 2)
                    ControlsToHide.Add(BrestfeedingFrame);
                if (Age > 7)
                    ControlsToHide.Add(MilestonesFrame);
                if (Age > 14)
                    ControlsToHide.Add(VaccinationFrame);

                // These sections depend on app settings, not on the patient.
                HospitalFrame.IsVisible = IsPropertyChecked("NeedHospital");
                SurgeryFrame.IsVisible = IsPropertyChecked("NeedSurgery");
                FamilyHistoryFrame.IsVisible = IsPropertyChecked("NeedFamilyHistory");
                FracturesFrame.IsVisible = IsPropertyChecked("NeedFractures");
                BloodGroupFrame.IsVisible = IsPropertyChecked("NeedBloodGroup");

                // Only the age and gender list is passed, with an empty list of controls to show.
                ShowHideListOfControls(new List<View> { }, ControlsToHide);
                // The flag is set by every save, so a patient with a saved history opens in
                // display mode.
                if (Info.MedicalHistoryChanged)
                {
                    ShowMedicalHistory(Info);
                }

            }
        }
        /// <summary>
        /// Tapping a disease label toggles its checkbox; this needs the label and checkbox to share
        /// a StackLayout with the checkbox at index 1.
        /// </summary>
        void SetChronicDiseases(object sender, EventArgs args)
        {
            CheckBox Box = (((sender as Label).Parent as StackLayout).Children[1] as CheckBox);
            Box.IsChecked = !Box.IsChecked;
        }
        private void PickQuestion_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The second child of the picker's grandparent layout is shown only while the third
            // option (index 2) is selected, and is hidden again by any other choice.
            var picker = sender as Picker;
            (picker.Parent.Parent as StackLayout).Children[1].IsVisible = picker.SelectedIndex == 2;
        }
        private void OtherChronicDiseases_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // The visibility of ChronicTB set here is what turns on the empty-text check when
            // saving.
            ChronicTB.IsVisible = e.Value;
        }
        public async void SaveMedicalHistory_Click(object sender, EventArgs e)
        {
            // The error applies only while the extra text box is shown and empty.
            ChronicError.IsVisible = ChronicTB.IsVisible && IsStringEmpty(ChronicTB.Text);
            if (ChronicError.IsVisible)
            {
                // Scrolls to the empty box so the error is seen, and nothing is saved.
                await MainScroller.ScrollToAsync(ChronicTB, ScrollToPosition.Start, true);
                return;
            }

            // Builds a detached entity holding only the Id and the history fields. Empty text
            // becomes null, and a picker with no selection (-1) becomes null. For alcohol, index 0
            // maps to false and any other index to true.
            PatientInformation Info = new PatientInformation()
            {
                Id = PatientId,
                OtherChronic = (IsStringEmpty(ChronicTB.Text) ? null : ChronicTB.Text),
                HospitalVisit = (IsStringEmpty(HospitalTB.Text) ? null : HospitalTB.Text),
                PreviousSurgery = (IsStringEmpty(SurgeryTB.Text) ? null : SurgeryTB.Text),
                Fractures = (IsStringEmpty(FracturesTB.Text) ? null : FracturesTB.Text),
                FamilyHistory = (IsStringEmpty(FamilyHistoryTB.Text) ? null : FamilyHistoryTB.Text),
                DrugsAllergy = (IsStringEmpty(DrugsAllergyTB.Text) ? null : DrugsAllergyTB.Text),
                DrugsUsed = (IsStringEmpty(DrugsUsedTB.Text) ? null : DrugsUsedTB.Text),
                BloodGroup = (BloodGroupCB.SelectedIndex == -1 ? null : (short?)(BloodGroupCB.SelectedIndex)),
                Smoking = (SmokingCB.SelectedIndex == -1 ? null : (short?)(SmokingCB.SelectedIndex)),
                Alcohol = (bool?)(AlcoholCB.SelectedIndex == -1 ? null : (AlcoholCB.SelectedIndex == 0 ? false : true)),
                Brestfeeding = (BrestfeedingCB.SelectedIndex == -1 ? null : (short?)(BrestfeedingCB.SelectedIndex)),
                Milestones = (IsStringEmpty(MilestonesTB.Text) ? null : MilestonesTB.Text),
                Vaccination = (IsStringEmpty(VaccinationTB.Text) ? null : VaccinationTB.Text),
                Contraceptive = (IsStringEmpty(ContraceptiveTB.Text) ? null : ContraceptiveTB.Text),
                Notes = (IsStringEmpty(NotesTB.Text) ? null : NotesTB.Text),
                MedicalHistoryChanged = true
            };

            using (DoctorDatabaseContext DDC = new DoctorDatabaseContext())
            {
                // Attach tracks the entity as unchanged, and marking each property modified makes
                // SaveChanges update only these columns, so name, birth date and the other columns
                // stay as stored. A field missing from this list would not be saved.
                DDC.PatientInformation.Attach(Info);
                DDC.Entry(Info).Property(x => x.OtherChronic).IsModified = true;
                DDC.Entry(Info).Property(x => x.HospitalVisit).IsModified = true;
                DDC.Entry(Info).Property(x => x.PreviousSurgery).IsModified = true;
                DDC.Entry(Info).Property(x => x.Fractures).IsModified = true;
                DDC.Entry(Info).Property(x => x.FamilyHistory).IsModified = true;
                DDC.Entry(Info).Property(x => x.DrugsAllergy).IsModified = true;
                DDC.Entry(Info).Property(x => x.DrugsUsed).IsModified = true;
                DDC.Entry(Info).Property(x => x.BloodGroup).IsModified = true;
                DDC.Entry(Info).Property(x => x.Smoking).IsModified = true;
                DDC.Entry(Info).Property(x => x.Alcohol).IsModified = true;
                DDC.Entry(Info).Property(x => x.Brestfeeding).IsModified = true;
                DDC.Entry(Info).Property(x => x.Milestones).IsModified = true;
                DDC.Entry(Info).Property(x => x.Vaccination).IsModified = true;
                DDC.Entry(Info).Property(x => x.Contraceptive).IsModified = true;
                DDC.Entry(Info).Property(x => x.Notes).IsModified = true;
                DDC.Entry(Info).Property(x => x.MedicalHistoryChanged).IsModified = true;
                // The history columns are written first; the disease links are added to the
                // still-tracked entity and inserted by the second SaveChanges.
                DDC.SaveChanges();

                // The last child of ChronicListBox is not checked; row i becomes DiseaseId i+1,
                // e.g. ticking the first row gives DiseaseId 1.
                for (int i = 0; i < ChronicListBox.Children.Count - 1; i++)
                {
                    var layout = ChronicListBox.Children[i] as StackLayout;
                    if ((layout.Children[1] as CheckBox).IsChecked)
                        Info.ChronicDiseases.Add(new ChronicDiseases { PatientId = PatientId, DiseaseId = (short)(i + 1) });
                }

                DDC.SaveChanges();
            }

            // The display uses the values just entered rather than reloading the row.
            ShowMedicalHistory(Info);
        }
        void ShowMedicalHistory(PatientInformation info)
        {
            // Builds a newline-separated list with the free-text diseases last; Trim drops the
            // trailing newline, and an empty result shows NotSpecified.
            string ChronicList = string.Empty;
            foreach (ChronicDiseases Chronic in info.ChronicDiseases)
            {
                ChronicList += ChronicDiseasesArray[Chronic.DiseaseId - 1] + "\n";
            }
            if (!IsStringEmpty(info.OtherChronic))
            {
                ChronicList += info.OtherChronic;
            }

            ChronicLK.Text = IsStringEmpty(ChronicList) ? NotSpecified : ChronicList.Trim();
            HospitalLK.Text = IsStringEmpty(info.HospitalVisit) ? NotSpecified : info.HospitalVisit;
            SurgeryLK.Text = IsStringEmpty(info.PreviousSurgery) ? NotSpecified : info.PreviousSurgery;
            FracturesLK.Text = IsStringEmpty(info.Fractures) ? NotSpecified : info.Fractures;
            FamilyHistoryLK.Text = IsStringEmpty(info.FamilyHistory) ? NotSpecified : info.FamilyHistory;
            DrugsAllergyLK.Text = IsStringEmpty(info.DrugsAllergy) ? NotSpecified : info.DrugsAllergy;
            DrugsUsedLK.Text = IsStringEmpty(info.DrugsUsed) ? NotSpecified : info.DrugsUsed;
            // The stored picker index is looked up in the picker's Items to get its text back;
            // alcohol true reads item 1.
            BloodGroupLK.Text = info.BloodGroup == null ? NotSpecified : BloodGroupCB.Items[info.BloodGroup.Value];
            SmokingLK.Text = info.Smoking == null ? NotSpecified : SmokingCB.Items[info.Smoking.Value];
            AlcoholLK.Text = info.Alcohol == null ? NotSpecified : AlcoholCB.Items[info.Alcohol.Value ? 1 : 0];
            BrestfeedingLK.Text = info.Brestfeeding == null ? NotSpecified : BrestfeedingCB.Items[info.Brestfeeding.Value];
            VaccinationLK.Text = IsStringEmpty(info.Vaccination) ? NotSpecified : info.Vaccination;
            MilestonesLK.Text = IsStringEmpty(info.Milestones) ? NotSpecified : info.Milestones;
            ContraceptiveLK.Text = IsStringEmpty(info.Contraceptive) ? NotSpecified : info.Contraceptive;
            NotesLK.Text = IsStringEmpty(info.Notes) ? NotSpecified : info.Notes;

            // Copying the shown style into the hidden key, and the hidden style into the pickers
            // key, restyles every element that uses these resource keys, showing the labels and
            // hiding the pickers.
            Resources["InfoLabelsHidden"] = Resources["InfoLabelsShown"];
            Resources["PickersShown"] = Resources["PickersHidden"];

            // The chained assignment sets every input box, the disease list and the save button to
            // hidden.
            ChronicListBox.IsVisible = HospitalTB.IsVisible = SurgeryTB.IsVisible = FracturesTB.IsVisible = FamilyHistoryTB.IsVisible
                = DrugsAllergyTB.IsVisible = DrugsUsedTB.IsVisible = MilestonesTB.IsVisible = VaccinationTB.IsVisible = ContraceptiveTB.IsVisible
                = NotesTB.IsVisible = SaveAll.IsVisible = false;
        }
        private void LabelInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to Text changes: a real value turns blue and the placeholder turns light
            // gray.
            if (e.PropertyName == "Text")
            {
                var label = sender as Label;
                if (label.Text != NotSpecified)
                {
                    label.TextColor = Color.FromRgb(0, 174, 231);
                }
                else
                {
                    label.TextColor = Color.FromRgb(211, 211, 211);
                }
            }
        }
    }
}
