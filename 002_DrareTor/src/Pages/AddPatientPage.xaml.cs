/*
 * A page for creating a patient record or editing an existing one. The parameterless constructor
 * prepares an empty form. The constructor taking an id loads that patient from
 * DoctorDatabaseContext into the controls and sets the button to "Save", carrying the id in
 * CommandParameter. The click handler checks name, gender, phone and age, then branches on the
 * button text: "Add" inserts a new record and offers a follow-up page, while any other text
 * updates the stored row for the carried id. The birth date comes from the date picker or from the
 * age text, and the Completed and selection handlers move focus from field to field.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddPatientPage : ContentPage
    {
        /// <summary>
        /// Set only in the parameterless constructor; the Add branch uses it to drop this page from
        /// the navigation stack after pushing a follow-up page.
        /// </summary>
        ContentPage currentPage; 
        //This page is used to add new patient or edit the information of existing one.
        //Add new patient
        public AddPatientPage()
        {
            InitializeComponent();
            currentPage = this;
            Title = "Add New Patient";
            //Add marital statuses
            MaritalStatus.Items.Add("Not Specified");
            MaritalStatus.Items.Add("Single");
            MaritalStatus.Items.Add("Marrid");
            MaritalStatus.Items.Add("Divorced");
            MaritalStatus.Items.Add("Widower");
            // The unit picker starts at index 0, which GetBirthDateFromAge treats as years.
            AgeCB.SelectedIndex = 0;
        }
        //Edit information
        public AddPatientPage(long Id)
        {
            InitializeComponent();
            //Add marital statuses
            MaritalStatus.Items.Add("Not Specified");
            MaritalStatus.Items.Add("Single");
            MaritalStatus.Items.Add("Marrid");
            MaritalStatus.Items.Add("Divorced");
            MaritalStatus.Items.Add("Widower");
            AgeCB.SelectedIndex = 0;
            PageMessage.Text = "Edit information of patient";
            // First throws if no row has this id, so the page cannot be built for a missing
            // patient.
            using(var db = new DoctorDatabaseContext())
            {
                //Getting values of patient and placing them in fields
                var patientInfo = db.PatientInformation.Where(x => x.Id == Id).Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.BirthDate,
                    x.Gender,
                    x.MaritalStatus,
                    x.Address,
                    x.Job,
                    x.PhoneNumber
                }).First();
                Title = "Edit Info of " + patientInfo.Name;
                PatientName.Text = patientInfo.Name;
                BirthDate.Date = patientInfo.BirthDate.Date;
                // Only a stored Male value maps to index 0; every other value shows as index 1,
                // matching how the click handler saves the picker.
                Gender.SelectedIndex = patientInfo.Gender == (int)Models.Gender.Male ? 0 : 1;
                if(patientInfo.MaritalStatus != null)
                    MaritalStatus.SelectedIndex = patientInfo.MaritalStatus.Value;
                Job.Text = patientInfo.Job;
                Address.Text = patientInfo.Address;
                Phone.Text = patientInfo.PhoneNumber;
                AddOrSavePatientBtn.Text = "Save";
                AddOrSavePatientBtn.BackgroundColor = Color.FromRgb(0, 174, 219);
                // The click handler casts this back to long to know which row to update.
                AddOrSavePatientBtn.CommandParameter = patientInfo.Id;
            }
        }
        private void AgeTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The unit picker only matters when an age is typed, so it is hidden otherwise.
            AgeCB.IsVisible = !StringServices.IsStringEmpty(AgeTB.Text);
        }
        public async void AddPatientBtn_Click(object sender, EventArgs e) //Adding new or save edits
        {
            //Showing errors to user
            bool HasError = false;
            // All error labels are cleared first so that messages from an earlier click do not
            // linger after the input is corrected.
            NameError.IsVisible = PhoneError.IsVisible = GenderError.IsVisible = false;
            if (string.IsNullOrEmpty(PatientName.Text))
                NameError.IsVisible = HasError = true;
            if (Gender.SelectedIndex == -1)
                GenderError.IsVisible = HasError = true;
            if (!string.IsNullOrEmpty(Phone.Text))
            {
                long number;
                // A phone is accepted only if it is 5 to 15 characters long and parses as a long.
                // For example, "12ab5" fails the parse and gets the characters message, while
                // "1234" parses but gets the length message.
                if(Phone.Text.Length > 15 || Phone.Text.Length < 5 || !long.TryParse(Phone.Text, out number))
                {
                    if(!long.TryParse(Phone.Text, out number))
                        PhoneError.Text = "The number contains characters or symbols";
                    else
                        PhoneError.Text = "The number length is incorrect";
                    PhoneError.IsVisible = HasError = true;
                }
            }
            // Every check runs before this return, so all errors show at once.
            if (HasError)
                return;
            // GetBirthDateFromAge reads the age as a number, so an age such as a lone "." is refused here.
            if (!StringServices.IsStringEmpty(AgeTB.Text) && !double.TryParse(AgeTB.Text, out _))
            {
                await DisplayAlert("Incorrect age", "The age should be a number.", "Ok");
                return;
            }
            using(var db = new DoctorDatabaseContext())
            {
                //Add 
                if(AddOrSavePatientBtn.Text == "Add")
                {
                    //Check if there is a patient with the same name
                    if(db.PatientInformation.Where(x => x.Name.ToLower().Contains(PatientName.Text.ToLower())).Any())
                    {
                        // The match is a case-insensitive "contains", so typing "Ali" also finds a
                        // stored "Alice"; answering No leaves the form as it is.
                        if (!await DisplayAlert("Duplicated patient found!", "There is already a patient founds in the database whose name " + PatientName.Text +
                           ". Are you sure you want to add this patient?", "Yes", "No"))
                            return;
                    }
                    //Add new patient
                    PatientInformation patient = new PatientInformation()
                    {
                        Name = PatientName.Text,
                        BirthDate = GetBirthDateFromAge(),
                        Gender = (short)(Gender.SelectedIndex == 0 ? Models.Gender.Male : Models.Gender.Female),
                        MaritalStatus = MaritalStatus.SelectedIndex != -1 ? (short?)MaritalStatus.SelectedIndex : null,
                        Job = Job.Text,
                        Address = Address.Text,
                        PhoneNumber = Phone.Text,
                        MedicalHistoryChanged = false
                    };
                    db.PatientInformation.Add(patient);
                    try
                    {
                        // The follow-up pages below open with patient.Id, so they must come after
                        // this save.
                        await db.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        // The patient is not saved, so no page is opened for it.
                        await DisplayAlert("Error", "The patient could not be saved: " + ex.Message, "Ok");
                        return;
                    }
                    var actions = new List<string>() { "Open Medical History", "Add Visit", "Add Operation" };
                    // The operation option is offered only when that application setting is
                    // checked.
                    if (!ApplicationProperties.IsPropertyChecked("NeedOperations")) //Check if the operations are enabled or not
                        actions.Remove("Add Operation");
                    // The action sheet returns the text of the chosen button, so the cases compare
                    // against the same strings used in the list; "No action" and any other result
                    // fall to default.
                    switch (await DisplayActionSheet("Choose what you want to do for "+patient.Name+"?", "No action", null, actions.ToArray())) //Some actions may be taken after adding the new patient
                    {
                        case "Open Medical History":
                            await Navigation.PushAsync(new MedicalHistory(patient.Id));
                            // The new page is pushed before this one is removed, so going back
                            // skips the finished form.
                            Navigation.RemovePage(currentPage);
                            break;
                        case "Add Visit":
                            await Navigation.PushAsync(new VisitsPage(patient.Id, DisplayMode.Add));
                            Navigation.RemovePage(currentPage);
                            break;
                        case "Add Operation":
                            await Navigation.PushAsync(new OperationsPage(patient.Id, DisplayMode.Add));
                            Navigation.RemovePage(currentPage);
                            break;
                        default:
                            // With no follow-up chosen, the user is returned to the root page.
                            await db.SaveChangesAsync();
                            await Navigation.PopToRootAsync();
                            break;
                    }
                }
                else //Edit the information
                {
                    // A fresh object is built rather than loaded, so only the id and the form
                    // values are set on it.
                    PatientInformation editedPatient = new PatientInformation()
                    {
                        Id = (long)AddOrSavePatientBtn.CommandParameter, //patient ID
                        Name = PatientName.Text,
                        BirthDate = GetBirthDateFromAge(),
                        Gender = (short)(Gender.SelectedIndex == 0 ? Models.Gender.Male : Models.Gender.Female),
                        MaritalStatus = MaritalStatus.SelectedIndex != -1 ? (short?)MaritalStatus.SelectedIndex : null,
                        Job = Job.Text,
                        Address = Address.Text,
                        PhoneNumber = Phone.Text,
                    };
                    //Attach the patient to the database
                    db.PatientInformation.Attach(editedPatient);
                    //Make only specified fields are modified
                    db.Entry(editedPatient).Property(x => x.Name).IsModified = true;
                    // Attach marks the object as unchanged, so only the properties flagged here go
                    // into the update. Columns not flagged, such as MedicalHistoryChanged, keep
                    // their stored values instead of this object's defaults.
                    db.Entry(editedPatient).Property(x => x.BirthDate).IsModified = true;
                    db.Entry(editedPatient).Property(x => x.Gender).IsModified = true;
                    db.Entry(editedPatient).Property(x => x.MaritalStatus).IsModified = true;
                    db.Entry(editedPatient).Property(x => x.Job).IsModified = true;
                    db.Entry(editedPatient).Property(x => x.Address).IsModified = true;
                    db.Entry(editedPatient).Property(x => x.PhoneNumber).IsModified = true;
                    await db.SaveChangesAsync();
                    await Navigation.PopToRootAsync();
                }
            }
        }
        /// <summary>
        /// Returns the picked date when no age is typed; otherwise it counts back from today's date
        /// by the typed age in the selected unit.
        /// </summary>
        DateTime GetBirthDateFromAge()
        {
            if (StringServices.IsStringEmpty(AgeTB.Text))
                return BirthDate.Date;
            // Starting from the date without a time means whole units land at midnight, and a
            // fractional part adds a time of day.
            DateTime output = DateTime.Now.Date;
            // double.Parse throws on text that is not a number in the current culture; the click
            // handler refuses such an age before this call.
            double age = double.Parse(AgeTB.Text);
            // The fraction is handled separately because AddYears and AddMonths take whole
            // numbers; it is converted to days with an average year or month length.
            double agePart = age - (int)age; //Getting the float part of the age
            switch(AgeCB.SelectedIndex)
            {
                // For example, 2.5 years goes back 2 years and then 0.5 × 365.25 = 182.625 days.
                case 0: //If the age is in years 
                    output = output.AddYears(-(int)age); //Reducing the integer part
                    output = output.AddDays(-(agePart * 365.25)); //Reducing the float part
                    break;
                // For example, 1.5 months goes back 1 month and then about 15.22 days.
                case 1: //If the age is in months 
                    output = output.AddMonths(-(int)age);
                    output = output.AddDays(-(agePart * 30.436875));
                    break;
                // For example, 10.5 days goes back ten and a half days, ending at noon.
                case 2: //If the age is in days 
                    output = output.AddDays(-age);
                    break;
            }
            return output;
        }
        private void PatientName_Completed(object sender, EventArgs e)
        {
            // Pressing return in the name field moves on to the age, part of the chain name, age,
            // gender, marital status, job, address, phone.
            AgeTB.Focus();
        }

        private void AgeTB_Completed(object sender, EventArgs e)
        {
            Gender.Focus();
        }

        private void Gender_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the label of entry 4 changes with gender; its index, and so the stored value,
            // stays the same.
            MaritalStatus.Items[4] = Gender.SelectedIndex == 0 ? "Widower" : "Widow";
            // Choosing a gender moves focus on to the marital status picker.
            MaritalStatus.Focus();
        }

        private void MaritalStatus_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing a marital status moves focus on to the job field.
            Job.Focus();
        }

        private void Job_Completed(object sender, EventArgs e)
        {
            // Pressing return in the job field moves focus to the address.
            Address.Focus();
        }

        private void Address_Completed(object sender, EventArgs e)
        {
            // Pressing return in the address moves focus to the phone, the last field in the
            // chain.
            Phone.Focus();
        }
    }
}
