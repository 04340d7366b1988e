/*
 * Saves a new visit and manages its photo attachments on the visits page. SaveVisit_Click checks
 * the numeric inputs, builds a Visitors record with nullable fields and gathers the custom-field
 * controls into XML. It then saves the record, with one attachment row per image in ImgsGrid2,
 * through DoctorDatabaseContext. TakePhotoAsAttachment copies a camera photo into the patient's
 * folder and adds a tappable thumbnail whose BindingContext is the full file path; saving, opening
 * and deleting all read that path. SaveAll's visibility tells an unsaved visit, whose photos live
 * only on disk and in the grid, from a saved one, whose photos get attachment rows at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DrareTor.CustomControls;
using DrareTor.Database;
using DrareTor.Services;
using DrareTor.Models;
using Microsoft.EntityFrameworkCore;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        #region Events

        /// <summary>
        /// Runs in three stages: check inputs, build the record, then add custom fields and write
        /// to the database. An early return at any check leaves nothing written.
        /// </summary>
        public async void SaveVisit_Click(object sender, EventArgs e)
        {
            // These defaults are stored only when their box has text. An empty box keeps 0 here
            // but becomes null in the record.
            int sys = 0;
            int dia = 0;
            int pulseRate = 0;
            double temperature = 0;
            int respiratoryRate = 0;
            int spo2 = 0;
            double weight = 0;
            double height = 0;
            double bmi = 0;
            double cost = 0;
            // An error label shows only when the box has text that does not parse; an empty box is
            // never an error. All labels are set before any return, so every bad field is flagged
            // at once.
            PressureError.IsVisible = (!SYSTB.Text.IsStringEmpty() && !int.TryParse(SYSTB.Text, out sys)) || (!DIATB.Text.IsStringEmpty() && !int.TryParse(DIATB.Text, out dia));
            PulseRateError.IsVisible = !PulseRateTB.Text.IsStringEmpty() && !int.TryParse(PulseRateTB.Text, out pulseRate);
            TemperatureError.IsVisible = !TemperatureTB.Text.IsStringEmpty() && !double.TryParse(TemperatureTB.Text, out temperature);
            RespiratoryRateError.IsVisible = !RespiratoryRateTB.Text.IsStringEmpty() && !int.TryParse(RespiratoryRateTB.Text, out respiratoryRate);
            Spo2Error.IsVisible = !Spo2TB.Text.IsStringEmpty() && !int.TryParse(Spo2TB.Text, out spo2);
            WeightError.IsVisible = !WeightTB.Text.IsStringEmpty() && !double.TryParse(WeightTB.Text, out weight);
            HeightError.IsVisible = !HeightTB.Text.IsStringEmpty() && !double.TryParse(HeightTB.Text, out height);
            BMIError.IsVisible = !BMITB.Text.IsStringEmpty() && !double.TryParse(BMITB.Text, out bmi);
            CostError.IsVisible = !CostTB.Text.IsStringEmpty() && !double.TryParse(CostTB.Text, out cost);

            // The checks run in page order, so the view scrolls to the first bad field. Only that
            // field is scrolled to, and nothing is saved.
            if (PressureError.IsVisible)
            {
                await MainScroller.ScrollToAsync(SYSTB, ScrollToPosition.Start, true);
                return;
            }

            if (PulseRateError.IsVisible)
            {
                await MainScroller.ScrollToAsync(PulseRateTB, ScrollToPosition.Start, true);
                return;
            }

            if (TemperatureError.IsVisible)
            {
                await MainScroller.ScrollToAsync(TemperatureTB, ScrollToPosition.Start, true);
                return;
            }

            if (RespiratoryRateError.IsVisible)
            {
                await MainScroller.ScrollToAsync(RespiratoryRateTB, ScrollToPosition.Start, true);
                return;
            }

            if (Spo2Error.IsVisible)
            {
                await MainScroller.ScrollToAsync(Spo2TB, ScrollToPosition.Start, true);
                return;
            }

            if (WeightError.IsVisible)
            {
                await MainScroller.ScrollToAsync(WeightTB, ScrollToPosition.Start, true);
                return;
            }

            if (HeightError.IsVisible)
            {
                await MainScroller.ScrollToAsync(HeightTB, ScrollToPosition.Start, true);
                return;
            }

            if (BMIError.IsVisible)
            {
                await MainScroller.ScrollToAsync(BMITB, ScrollToPosition.Start, true);
                return;
            }

            if (CostError.IsVisible)
            {
                await MainScroller.ScrollToAsync(CostTB, ScrollToPosition.Start, true);
                return;
            }


            // Empty text becomes null rather than an empty string. Several free-text fields are
            // trimmed, and OtherSystemsReview also treats the NotSpecified text as empty.
            Visitors visitor = new Visitors
            {
                PatientId = this.PatientId,
                ChiefComplaint =
                    CCTB.Text.IsStringEmpty()
                        ? null
                        : CCTB.Text,
                HPI =
                    HPITB.Text.IsStringEmpty()
                        ? null
                        : HPITB.Text,
                OtherSystemsReview =
                    OSystemsTB.Text.IsStringEmpty() ||
                    OSystemsTB.Text == NotSpecified
                        ? null
                        : OSystemsTB.Text,
                SYS = !SYSTB.Text.IsStringEmpty() ? sys : (int?)null,
                DIA = !DIATB.Text.IsStringEmpty() ? dia : (int?)null,
                PulseRate = !PulseRateTB.Text.IsStringEmpty() ? (long?)pulseRate : null,
                BodyTemperature = !TemperatureTB.Text.IsStringEmpty() ? temperature : (double?)null,
                RespiratoryRate = !RespiratoryRateTB.Text.IsStringEmpty() ? (long?)respiratoryRate : null,
                HydrationStatus = HydrationCB.SelectedIndex <= 0 ? null : HydrationCB.SelectedIndex.ToString(),
                Spo2 = !Spo2TB.Text.IsStringEmpty() ? spo2 : (int?)null,
                Weight = !WeightTB.Text.IsStringEmpty() ? weight : (double?)null,
                Height = !HeightTB.Text.IsStringEmpty() ? height : (double?)null,
                BMI = !BMITB.Text.IsStringEmpty() ? bmi : (double?)null,
                RequiredCheck =
                    RequiredCheckTB.Text.IsStringEmpty()
                        ? null
                        : RequiredCheckTB.Text.Trim(),
                ImagingTests =
                    ImagingTestsTB.Text.IsStringEmpty()
                        ? null
                        : ImagingTestsTB.Text.Trim(),
                ResultOfRequiredCheck =
                    ResultOfRequiredCheckTB.IsVisible && !ResultOfRequiredCheckTB.Text.IsStringEmpty()
                        ? ResultOfRequiredCheckTB.Text
                        : null,
                Diagnosis = DiagnosisTB.Text,
                DateOfVisiting = VisitDateDP.Date,
                Treatment = TreatmentTB.Text.IsStringEmpty() ? null : TreatmentTB.Text.Trim(),
                IsVisitFree = VisitFreeCB.IsChecked,
                IsVisitReview = VisitReviewCB.IsChecked,
                ReferredFrom = ReferredFromCB.SelectedIndex <= 0 ? null : ReferredFromCB.SelectedIndex == 2 ? ("Yes" + (ReferredFromTB.Text.IsStringEmpty() ? "" : " - " + ReferredFromTB.Text)) : "No",
                Notes =
                    NotesTB.Text.IsStringEmpty() ? null : NotesTB.Text,
                Cost = !CostTB.Text.IsStringEmpty() ? cost : (double?)null
            };

            // Each grid image carries its full path as BindingContext, and only the file name is
            // stored. For example, a path ending in "12/3.jpg" gives "3.jpg". The folder is
            // rebuilt from the patient id when the file is needed.
            foreach (var img in ImgsGrid2.Children)
            {
                visitor.VisitsAttachments.Add(new VisitsAttachments
                {
                    FileName = Path.GetFileName(img.BindingContext.ToString())
                });
            }

            // First() throws if DatabaseInforamtion has no rows, and the saved field layout is
            // read from that first row.
            using (DoctorDatabaseContext databaseContext = new DoctorDatabaseContext())
            {
                string customFields = databaseContext.DatabaseInforamtion.First().CutomFields;
                if (!string.IsNullOrEmpty(customFields))
                {
                    // Each direct child of the stored definition is one field or one group, and
                    // its values are gathered under a new root C. For example, a field named Age
                    // with the value 42 gives <C><Age>42</Age></C>.
                    XElement customFieldsXml = XElement.Parse(customFields);
                    XElement customFieldsValues = XElement.Parse("<C></C>");
                    foreach (XElement element in customFieldsXml.Elements())
                    {
                        // Each field's frame is found by its element name plus "Frame". When no
                        // frame matches, the index is -1 and the field is skipped with no value.
                        int index = CheckIfFieldExistsAndGetIndex(element.Name.LocalName + "Frame");

                        if (index != -1)
                        {
                            // An element with no children is a single field, and one with children
                            // is a group handled in the else branch.
                            if (element.Elements().Count() == 0)
                            {
                                // The Type attribute must hold an integer, or int.Parse throws and
                                // the save stops with an exception.
                                int elementType = int.Parse(element.Attribute("Type").Value);
                                // For a single field, the input control is child 1 of the first
                                // stack inside the frame's stack.
                                View view = ((((CustomFieldsStack.Children[index] as Frame).Children[0] as StackLayout).Children[0] as StackLayout).Children[1]);
                                Label label = new Label();
                                string value = string.Empty;
                                switch (elementType)
                                {
                                    // Types up to 1 are entries with a validation label, which is
                                    // hidden first and shown again only if parsing fails. Type 2
                                    // is read as an entry without that label.
                                    case (int)XmlViewTypes.EntryWithIntegerKeyboard:
                                    case 1:
                                    case 2:
                                        if (elementType <= 1)
                                        {
                                            label = (((CustomFieldsStack.Children[index] as Frame).Children[0] as StackLayout).Children[1] as Label);
                                            label.IsVisible = false;
                                        }

                                        value = (view as Entry).Text;
                                        break;
                                    // An Editor's text is stored as is, with no check.
                                    case (int)XmlViewTypes.Editor:
                                        value = (view as Editor).Text;
                                        break;
                                    // A picker with nothing chosen gives null, which the empty
                                    // check below skips.
                                    case (int)XmlViewTypes.Picker:
                                        Picker tempPicker = (view as Picker);
                                        if (tempPicker.SelectedIndex == -1)
                                            value = null;
                                        else
                                            value = tempPicker.SelectedItem.ToString();
                                        break;
                                }

                                // Empty values are left out of the XML, so a blank field has no
                                // element at all.
                                if (!value.IsStringEmpty())
                                {
                                    int ivalue;
                                    double dvalue;
                                    // The integer type must parse as int, and type 1 must parse as
                                    // double. Any other type is stored without a check.
                                    if ((elementType == (int)XmlViewTypes.EntryWithIntegerKeyboard && !int.TryParse(value, out ivalue)) || (elementType == 1 && !double.TryParse(value, out dvalue)))
                                    {
                                        // The error label is shown and the whole save stops, so no
                                        // visit is written while any custom field is bad.
                                        label.IsVisible = true;
                                        return;
                                    }

                                    customFieldsValues.Add(new XElement(element.Name.LocalName, value));
                                }
                            }
                            else
                            {
                                // The group element is added even when every child is empty,
                                // giving for example <C><Vitals/></C>.
                                customFieldsValues.Add(new XElement(element.Name.LocalName));

                                // Child i of the definition is paired with row i of the group's
                                // layout, so both must keep the same order. Inside a row, the
                                // input is child 1, the value label child 2 and the error label
                                // child 3.
                                for (int i = 0; i < element.Elements().Count(); i++)
                                {
                                    // Child i is taken with ElementAt on each pass, so the
                                    // definition's order picks the matching row of controls.
                                    XElement subElement = element.Elements().ElementAt(i);
                                    int elementType = int.Parse(subElement.Attribute("Type").Value);
                                    View view = ((((((CustomFieldsStack.Children[index] as Frame).Children[0] as StackLayout).Children[1] as StackLayout).Children[i] as StackLayout).Children[1]));
                                    Label label = new Label();
                                    string value = string.Empty;
                                    switch (elementType)
                                    {
                                        // Types up to 1 take their error label from child 3 of the
                                        // row. Type 2 has no label lookup and is never flagged.
                                        case (int)XmlViewTypes.EntryWithIntegerKeyboard:
                                        case 1:
                                        case 2:
                                            if (elementType <= 1)
                                            {
                                                label = (((((CustomFieldsStack.Children[index] as Frame).Children[0] as StackLayout).Children[1] as StackLayout).Children[i] as StackLayout).Children[3] as Label);
                                                label.IsVisible = false;
                                            }

                                            value = (view as Entry).Text;
                                            break;
                                        // Type 3 inside a group is read as a picker, and with no
                                        // selection it gives null and is skipped.
                                        case 3:
                                            Picker tempPicker = (view as Picker);
                                            if (tempPicker.SelectedIndex == -1)
                                                value = null;
                                            else
                                                value = tempPicker.SelectedItem.ToString();
                                            break;
                                    }

                                    if (!value.IsStringEmpty())
                                    {
                                        int ivalue;
                                        double dvalue;
                                        // A failed parse shows this row's label and ends the save
                                        // before anything is written.
                                        if ((elementType == (int)XmlViewTypes.EntryWithIntegerKeyboard && !int.TryParse(value, out ivalue)) || (elementType == 1 && !double.TryParse(value, out dvalue)))
                                        {
                                            label.IsVisible = true;
                                            return;
                                        }

                                        // Values go under the group's own element, which was added
                                        // before the loop, so the Element lookup finds it.
                                        customFieldsValues.Element(element.Name.LocalName).Add(new XElement(subElement.Name.LocalName, value));
                                    }
                                }
                            }
                        }
                    }
                    // CutomFields is set only when a definition exists, so visits made without one
                    // keep whatever default the model gives.
                    visitor.CutomFields = customFieldsValues.ToString();
                }
                // The visit and its attachment rows are added together, and one SaveChanges writes
                // them both.
                databaseContext.Visitors.Add(visitor);
                databaseContext.SaveChanges();
            }

            // The visit, now saved, is shown through ShowVisit.
            ShowVisit(visitor);

            // A Delete toolbar item is added only after a successful save, wired to
            // VisitDeleteBtn_Click.
            ToolbarItem VisitDelete = new ToolbarItem()
            {
                Text = "Delete",
                Order = ToolbarItemOrder.Primary
            };
            VisitDelete.Clicked += VisitDeleteBtn_Click;
            ToolbarItems.Add(VisitDelete);
        }

        /// <summary>
        /// Takes one photo, stores it under the saving path in a folder named after PatientId, and
        /// adds it to the grid. Any exception from the camera, the file copy or the database is
        /// shown to the user in an alert.
        /// </summary>
        public async void TakePhotoAsAttachment(object sender, EventArgs e)
        {
            try
            {
                // Initialize is awaited before the availability flags are read.
                await CrossMedia.Current.Initialize();

                // Either a missing camera or no photo support ends the method with a message.
                if (!CrossMedia.Current.IsCameraAvailable ||
                    !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", ":( No camera available.", "OK");
                    return;
                }

                // The plugin saves the photo to its own location. The copy made below is the one
                // the page keeps.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    PhotoSize = PhotoSize.Medium,
                    CompressionQuality = 90,
                    Directory = PatientId.ToString(),
                    Name = "1.jpg"
                });
                // file is null when the user cancels, and then nothing further happens.
                var stream = file?.GetStream();

                if (file != null)
                {
                    using (DoctorDatabaseContext databaseContext = new DoctorDatabaseContext())
                    {

                        // Picks the first free numbered name. For example, if 1.jpg and 2.jpg
                        // exist the photo becomes 3.jpg, so earlier photos are never overwritten.
                        int count = 1;
                        string fileName = "1.jpg";
                        while (File.Exists(Path.Combine(databaseContext.GetSavingPath(), PatientId.ToString(), fileName)))
                        {
                            count++;
                            fileName = count + ".jpg";
                        }

                        // The patient folder is created on the first photo so that File.Copy has a
                        // target directory.
                        if (!Directory.Exists(Path.Combine(databaseContext.GetSavingPath(), PatientId.ToString())))
                        {
                            Directory.CreateDirectory(Path.Combine(databaseContext.GetSavingPath(), PatientId.ToString()));
                        }

                        string fullpath = Path.Combine(databaseContext.GetSavingPath(), PatientId.ToString(), fileName);
                        File.Copy(file.Path, fullpath);
                        // The stream opened above is closed before the camera's own copy is
                        // deleted.
                        stream.Dispose();
                        File.Delete(file.Path);

                        // The full path is used both to show the image and as its BindingContext.
                        // Saving, tapping and the back-button cleanup all read that path.
                        var image = new Image
                        {
                            WidthRequest = 80,
                            HeightRequest = 80,
                            Source = fullpath,
                            BindingContext = fullpath
                        };
                        // The grid cell comes from GetNextLocation.
                        ImageLocation loc = GetNextLocation();
                        ImgsGrid2.Children.Add(image, loc.Column, loc.Row);
                        AddClickToAttachment(image);

                        // While SaveAll is shown the visit is not yet saved, so the image only
                        // sits in the grid and SaveVisit_Click later creates its row. Otherwise
                        // the row is written at once against the current VisitId.
                        if (!SaveAll.IsVisible)
                        {
                            VisitsAttachments attachment = new VisitsAttachments
                            {
                                VisitId = VisitId,
                                FileName = fileName
                            };
                            databaseContext.VisitsAttachments.Add(attachment);
                            databaseContext.SaveChanges();
                            // The Id is known only after SaveChanges, and it is kept in ClassId on
                            // the image.
                            image.ClassId = attachment.Id.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "The photo could not be added: " + ex.Message, "Ok");
            }
        }
        
        /// <summary>
        /// A tap on the attachment opens its file, whose full path is its BindingContext.
        /// </summary>
        private void AddClickToAttachment(View item)
        {
            // The handler reads the path from the tapped view at tap time and passes it to the
            // platform's ISaveAndLoad service.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => DependencyService.Get<ISaveAndLoad>().OpenFile((s as View).BindingContext.ToString());
            item.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// While SaveAll is shown, grid photos have files on disk but no attachment rows. Leaving
        /// the page deletes those files so none are left without a record.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (SaveAll.IsVisible)
            {
                if (ImgsGrid2.Children.Count != 0)
                {
                    foreach (var child in ImgsGrid2.Children)
                    {
                        File.Delete(child.BindingContext.ToString());
                    }
                }
            }
            // The base handler's result decides the navigation as usual.
            return base.OnBackButtonPressed();
        }

        #endregion
    }
}
