/*
 * Shows a patient's visits. The same page either prepares an empty form for a new visit, or lists
 * the patient's stored visits in the VisitsCB picker and displays the chosen one read-only. The
 * constructor chooses which frames appear from application settings, adds one toolbar item per
 * custom field from the XML kept in the database, and fills the picker and AllVisitsIds side by
 * side. Choosing a picker entry maps its index through AllVisitsIds to a visit id, loads that
 * visit with its attachments and passes it to ShowVisit, which fills the labels, places the photos
 * and swaps shared styles so labels replace editors. The remaining handlers colour labels by
 * whether they hold the placeholder, and toggle views that depend on a picker's choice.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        /// <summary>
        /// Placeholder for empty values. The colour handlers compare label text against this exact
        /// string to turn it grey, so changing it here changes both the text and the colouring.
        /// </summary>
        const string NotSpecified = "Not specified";
        /// <summary>
        /// Owner of the visits shown. It is set in every mode; in Details mode it is looked up from
        /// the visit passed to the constructor.
        /// </summary>
        long PatientId { get; set; }
        // 0 while no stored visit is shown.
        long VisitId { get; set; }
        // Index-aligned with VisitsCB.Items.
        List<long> AllVisitsIds;
        /// <summary>
        /// Colour for labels that hold a real value. It is read before InitializeComponent so it is
        /// ready if the colour handlers run while the XAML loads.
        /// </summary>
        readonly Color ApplicationColor;

        /// <summary>
        /// Display mode equals one of these values Add, PreviousInfo, Details
        /// </summary>
        /// <param name="Id">Patient Id in Add and PreviousInfo modes, but in Details mode it'll be Visit Id</param>
        public VisitsPage(long Id, DisplayMode DisplayMode)
        {
            ApplicationColor = ApplicationProperties.ApplicationColor();
            InitializeComponent();

            // Each optional frame is shown only when its setting is checked. The hydration frame
            // is decided at the end of the constructor: it needs its setting and a patient younger
            // than 7 years, where age is days since birth over 365.242199. For example, 2000 days
            // gives about 5.48 years, so the frame is shown.
            OSystemsFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedOSystems");
            BloodPressureFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedPresure");
            PulseRateFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedPulseRate");
            TemperatureFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedTemperature");
            RespiratoryRateFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedRespiratoryRate");
            Spo2Frame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedSpo2");
            WeightFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedWeight");
            HeightFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedHeight");
            BMIFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedBodyMassIndex");
            VisitFreeFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedVisitFree");
            VisitReviewFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedVisitReview");
            ReferredFromFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedReferredFrom");
            CostFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedVisitCost");

            using (DoctorDatabaseContext ddc = new DoctorDatabaseContext())
            {
                //Add a toolbar item for each custom field; an empty store holds none
                string StoredFields = ddc.DatabaseInforamtion.First().CutomFields;
                // An empty store is read as an empty root, so no items are added. The first
                // DatabaseInforamtion row must exist, and each child element needs a Name
                // attribute.
                XElement doc = XElement.Parse(string.IsNullOrEmpty(StoredFields) ? "<C></C>" : StoredFields);
                foreach (var item in doc.Elements())
                {
                    // The field's XML element is kept as the item's BindingContext, which is how
                    // ShowVisit later finds the custom fields among the toolbar items.
                    ToolbarItem tb = new ToolbarItem()
                    {
                        Text = item.Attribute("Name").Value,
                        BindingContext = item,
                        Order = ToolbarItemOrder.Secondary
                    };
                    tb.Clicked += ShowHideCustomFieldItem;

                    this.ToolbarItems.Add(tb);
                }

                //New visit
                if (DisplayMode == DisplayMode.Add)
                {
                    this.PatientId = Id;

                    // FirstOrDefault leaves only the prefix in the title when no patient matches,
                    // while the other modes use First, which throws instead.
                    this.Title = "Add visit for " + ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.Name).FirstOrDefault();
                    // A new visit has no stored visits to pick from, so the picker section is
                    // hidden.
                    VisitsStackLayout.IsVisible = false;

                    //Add all shown custom fields in xml
                    string CustomFields = ddc.DatabaseInforamtion.First().CutomFields;
                    if (!StringServices.IsStringEmpty(CustomFields))
                    {
                        XElement Doc = XElement.Parse(CustomFields);
                        if (Doc.Elements().Count() != 0)
                        {
                            // Only fields that carry a Shown attribute, whatever its value, are
                            // placed on the form at the start.
                            foreach (var item in Doc.Elements().Where(x => x.Attribute("Shown") != null))
                            {
                                AddOneCustomFieldInMainTable(item);
                            }
                        }
                    }
                }
                //Show previous visits
                else if (DisplayMode == DisplayMode.PreviousInfo)
                {
                    this.PatientId = Id;

                    // AllVisitsIds is filled before the picker items and the selection, because
                    // VisitsCB_SelectedIndexChanged turns a picker index into a visit id through
                    // this list.
                    var res = ddc.Visitors.Where(x => x.PatientId == Id).Select(x => new { x.Id, x.DateOfVisiting }).ToList();
                    AllVisitsIds = res.Select(x => x.Id).ToList();

                    for (int i = 0; i < res.Count(); i++)
                    {
                        // Entries are numbered from 1, so picker index i reads "Visit i+1" and
                        // AllVisitsIds[i] is its id.
                        VisitsCB.Items.Add("Visit " + (i + 1).ToString() + " (" + res[i].DateOfVisiting.Date.ToString(ApplicationProperties.DateFormat()) + ")");
                    }
                    this.Title = "Previous visits of " + ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.Name).First();
                    // Setting the index selects the first visit, which the selection handler then
                    // displays.
                    VisitsCB.SelectedIndex = 0;

                    // A Delete button is added only in the two modes that show a stored visit.
                    ToolbarItem tb = new ToolbarItem()
                    {
                        Text = "Delete",
                        Order = ToolbarItemOrder.Primary
                    };
                    tb.Clicked += VisitDeleteBtn_Click;

                    this.ToolbarItems.Add(tb);
                }
                //Show visit with details
                else if (DisplayMode == DisplayMode.Details)
                {
                    //in this mode, id is visit's id 
                    this.PatientId = ddc.Visitors.Where(x => x.Id == Id).Select(x => x.PatientId).First();
                    this.Title = "Visit Details of " + ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.Name).First();

                    // All of the patient's visits are listed, not only the requested one, so the
                    // user can move between them. The loop records the requested visit's position:
                    // ids [12, 15, 20] with Id 15 give selectedindex 1, shown as "Visit 2".
                    var res = ddc.Visitors.Where(x => x.PatientId == PatientId).Select(x => new { x.Id, x.DateOfVisiting }).ToList();
                    AllVisitsIds = res.Select(x => x.Id).ToList();
                    int selectedindex = 0;
                    for (int i = 0; i < res.Count(); i++)
                    {
                        VisitsCB.Items.Add("Visit " + (i + 1).ToString() + " (" + res[i].DateOfVisiting.Date.ToString(ApplicationProperties.DateFormat()) + ")");
                        if (res[i].Id == Id)
                            selectedindex = i;
                    }

                    VisitsCB.SelectedIndex = selectedindex;

                    ToolbarItem tb = new ToolbarItem()
                    {
                        Text = "Delete",
                        Order = ToolbarItemOrder.Primary
                    };
                    tb.Clicked += VisitDeleteBtn_Click;

                    this.ToolbarItems.Add(tb);
                }
                //birth date to check hydration
                DateTime birthDate = ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.BirthDate).First();
                //Check if hydration is shown
                HydrationFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedHydration") && DateTime.Now.Subtract(birthDate).TotalDays / 365.242199 < 7;
            }
        }

        private void VisitsCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            using (DoctorDatabaseContext context = new DoctorDatabaseContext())
            {
                // A cleared selection gives -1, which has no entry in AllVisitsIds.
                if ((sender as Picker).SelectedIndex == -1)
                    return;
                long selectedVisitId = AllVisitsIds[(sender as Picker).SelectedIndex];
                // Attachments are loaded with Include because ShowVisit reads VisitsAttachments.
                // First throws if the visit no longer exists.
                ShowVisit(context.Visitors.Where(x => x.Id == selectedVisitId).Include(x => x.VisitsAttachments).First());
            }
        }

        /// <summary>
        /// Shows one stored visit in the read-only labels with its attachments and switches the
        /// page to display mode. It expects VisitsAttachments to be loaded.
        /// </summary>
        private void ShowVisit(Visitors visit)
        {
            VisitId = visit.Id;
            CCLK.Text = StringServices.IsStringEmpty(visit.ChiefComplaint) ? NotSpecified : visit.ChiefComplaint;
            HPILK.Text = StringServices.IsStringEmpty(visit.HPI) ? NotSpecified : visit.HPI;
            OSystemsLK.Text = StringServices.IsStringEmpty(visit.OtherSystemsReview) ? NotSpecified : visit.OtherSystemsReview;
            SYSLK.Text = (!visit.SYS.HasValue) ? NotSpecified : visit.SYS.ToString();
            DIALK.Text = (!visit.DIA.HasValue) ? NotSpecified : visit.DIA.ToString();
            SYSUnit.IsVisible = visit.SYS.HasValue;
            DIAUnit.IsVisible = visit.DIA.HasValue;
            PulseRateLK.Text = (!visit.PulseRate.HasValue) ? NotSpecified : visit.PulseRate.ToString();
            TemperatureLK.Text = (!visit.BodyTemperature.HasValue) ? NotSpecified : visit.BodyTemperature.ToString();
            RespiratoryRateLK.Text = (!visit.RespiratoryRate.HasValue) ? NotSpecified : visit.RespiratoryRate.ToString();
            // The stored hydration status is the picker index as text.
            HydrationLK.Text = visit.HydrationStatus == null ? NotSpecified : HydrationCB.Items[int.Parse(visit.HydrationStatus)];
            Spo2LK.Text = (!visit.Spo2.HasValue) ? NotSpecified : visit.Spo2.ToString();
            WeightLK.Text = (!visit.Weight.HasValue) ? NotSpecified : visit.Weight.ToString();
            HeightLK.Text = (!visit.Height.HasValue) ? NotSpecified : visit.Height.ToString();
            BMILK.Text = (!visit.BMI.HasValue) ? NotSpecified : visit.BMI.ToString();
            RequiredCheckLK.Text = StringServices.IsStringEmpty(visit.RequiredCheck) ? NotSpecified : visit.RequiredCheck;
            ImagingTestsLK.Text = StringServices.IsStringEmpty(visit.ImagingTests) ? NotSpecified : visit.ImagingTests;
            ResultOfRequiredCheckLK.Text = StringServices.IsStringEmpty(visit.ResultOfRequiredCheck) ? NotSpecified : visit.ResultOfRequiredCheck;
            DiagnosisLK.Text = StringServices.IsStringEmpty(visit.Diagnosis) ? NotSpecified : visit.Diagnosis;
            TreatmentLK.Text = StringServices.IsStringEmpty(visit.Treatment) ? NotSpecified : visit.Treatment;
            // The day name is appended after the configured date format.
            VisitDateLK.Text = visit.DateOfVisiting.Date.ToString(ApplicationProperties.DateFormat() + " dddd");
            VisitFreeLK.Text = (!visit.IsVisitFree.HasValue) ? NotSpecified : visit.IsVisitFree.Value ? "Yes" : "No";
            VisitReviewLK.Text = (!visit.IsVisitReview.HasValue) ? NotSpecified : visit.IsVisitReview.Value ? "Yes" : "No";
            // The stored marker "$$$" is shown as the second ReferredFromCB entry instead of raw
            // text; any other text is shown as stored.
            ReferredFromLK.Text = visit.ReferredFrom == null ? NotSpecified : visit.ReferredFrom == "$$$" ? ReferredFromCB.Items[1] : visit.ReferredFrom;
            CostLK.Text = (!visit.Cost.HasValue) ? NotSpecified : visit.Cost.ToString();
            NotesLK.Text = StringServices.IsStringEmpty(visit.Notes) ? NotSpecified : visit.Notes;

            // Photos are kept in the patient's folder under the saving path; a missing file is
            // skipped.
            ImgsGrid2.Children.Clear();
            string patientFolderPath;
            using (var context = new DoctorDatabaseContext())
            {
                // The context is opened only to get the saving path. Each patient's files sit in a
                // folder named by the patient id.
                patientFolderPath = System.IO.Path.Combine(context.GetSavingPath(), visit.PatientId.ToString());
            }
            foreach (var item in visit.VisitsAttachments)
            {
                string fullpath = System.IO.Path.Combine(patientFolderPath, item.FileName);
                if (!System.IO.File.Exists(fullpath))
                    continue;
                // Each image carries its attachment id in ClassId and its file path in
                // BindingContext.
                Image img = new Image() { WidthRequest = 80, HeightRequest = 80, Source = fullpath, ClassId = item.Id.ToString(), BindingContext = fullpath };
                // Grid cells come from GetNextLocation. The grid was cleared above, so the
                // previous visit's photos are gone before these are placed.
                var loc = GetNextLocation();
                ImgsGrid2.Children.Add(img, loc.Column, loc.Row);
                AddClickToAttachment(img);
            }

            // The shared styles switch the labels and pickers to display mode; the other editors
            // are hidden one by one.
            Resources["InfoLabelsHidden"] = Resources["InfoLabelsShown"];
            // Pointing a key at the other style swaps the look of everything styled by that key.
            // Here the picker style becomes hidden, and the line above makes the info labels
            // shown. The keys keep these values afterwards.
            Resources["PickersShown"] = Resources["PickersHidden"];
            // The chained assignment hides each editor and the SaveAll button, so a shown visit
            // cannot be edited from these controls.
            this.CCTB.IsVisible = this.HPITB.IsVisible = this.OSystemsTB.IsVisible = this.SYSTB.IsVisible = this.DIATB.IsVisible =
            this.PulseRateTB.IsVisible = this.TemperatureTB.IsVisible = this.RespiratoryRateTB.IsVisible = this.Spo2TB.IsVisible =
            this.WeightTB.IsVisible = this.HeightTB.IsVisible = this.BMITB.IsVisible = this.RequiredCheckTB.IsVisible =
            this.ImagingTestsTB.IsVisible = this.ResultOfRequiredCheckTB.IsVisible = this.DiagnosisTB.IsVisible = this.TreatmentTB.IsVisible =
            this.VisitDateDP.IsVisible = this.VisitFreeCB.IsVisible = this.VisitReviewCB.IsVisible = this.ReferredFromTB.IsVisible =
            this.CostTB.IsVisible = this.NotesTB.IsVisible = this.SaveAll.IsVisible = false;

            // Custom fields on the page are built again, so they show this visit's values.
            foreach (XElement field in ToolbarItems.Select(x => x.BindingContext).OfType<XElement>().ToList())
            {
                // Only fields already on the page are rebuilt, since RemoveOneCustomFieldIfExists
                // reports whether it removed one.
                if (RemoveOneCustomFieldIfExists(field))
                    AddOneCustomFieldInMainTable(field);
            }
        }
        /// <summary>
        /// Recolours a label whenever its Text changes: the application colour for a value, light
        /// grey for the placeholder. Other property changes are ignored.
        /// </summary>
        private void LabelInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Text")
            {
                Label lb = sender as Label;
                if (lb.Text != NotSpecified)
                {
                    lb.TextColor = ApplicationColor;
                }
                else
                {
                    lb.TextColor = Color.FromRgb(211, 211, 211);
                }
            }
        }
        /// <summary>
        /// Applies the same colouring as LabelInfo_PropertyChanged for direct calls, so the two
        /// must stay in step.
        /// </summary>
        private void SetLabelColor(Label lb)
        {
            if (lb.Text != NotSpecified)
            {
                lb.TextColor = ApplicationColor;
            }
            else
            {
                lb.TextColor = Color.FromRgb(211, 211, 211);
            }
        }
        /// <summary>
        /// Shows the view paired with a picker once the choice reaches a threshold. The picker must
        /// sit two levels below a StackLayout whose second child is that view, and its
        /// BindingContext must hold an integer as text. Example: with threshold "1", index 0 hides
        /// the view and index 1 or 2 shows it, and a cleared picker (-1) hides it.
        /// </summary>
        private void Pick_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker pick = sender as Picker;
            View dependentView = (pick.Parent.Parent as StackLayout)?.Children[1];
            dependentView.IsVisible = pick.SelectedIndex >= int.Parse(pick.BindingContext.ToString());
        }
    }
}
