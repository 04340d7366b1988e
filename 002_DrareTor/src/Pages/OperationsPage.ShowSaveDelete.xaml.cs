/*
 * Shows a stored operation in read-only labels, saves a new operation from the edit controls,
 * deletes the current one, and edits the surgeon name in place. ShowOperation is the shared end
 * point: SaveOperation_Click calls it after inserting, and OperationsCB_SelectedIndexChanged calls
 * it after loading a record with its attachments. It sets OperationId, which the delete handler
 * and the surgeon-name save use to target the row by key without loading it. Image attachments go
 * into three-column cells of ImgsGrid2 chosen by GetNextLocation, and SaveOperation_Click reads
 * that grid's children back as the attachment list.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    public partial class OperationsPage : ContentPage
    {
        /// <summary>
        /// Fills every info label from the entity and switches the page to read mode. Picker-backed
        /// values are stored shifted by one, because picker index 0 means not specified, so a
        /// stored index n shows Items[n + 1]. For example, SurgerySite 0 shows
        /// SurgerySiteCB.Items[1].
        /// </summary>
        private void ShowOperation(Operations operation)
        {
            OperationId = operation.Id;
            // An empty surgeon name shows Items[0], and SurgeonName_Clicked compares the label
            // against that text to choose picker index 0.
            SurgeonNameLK.Text = StringServices.IsStringEmpty(operation.SurgeonName) ? SurgeonNameCB.Items[0] : operation.SurgeonName;
            AssistantNameLK.Text = StringServices.IsStringEmpty(operation.AssistantName) ? NotSpecified : operation.AssistantName;
            AnesthetistNameLK.Text = StringServices.IsStringEmpty(operation.AnesthetistName) ? NotSpecified : operation.AnesthetistName;
            DiagnosisLK.Text = operation.Dignosis;
            OperationNameLK.Text = operation.OperationName;
            OperationDateLK.Text = operation.OperationDate.ToString(ApplicationProperties.DateFormat() + " hh:mm tt", CultureInfo.InvariantCulture);
            // BindingContext keeps the date in default ToString form, separate from the display
            // text, which uses the invariant culture and a 12-hour time.
            OperationDateLK.BindingContext = operation.OperationDate.ToString();
            // The nullable bool maps false to Items[1] and true to Items[2], matching
            // SaveOperation_Click, which stores SelectedIndex == 2.
            SurgeryTypeLK.Text = (!operation.SurgeryType.HasValue) ? NotSpecified : SurgeryTypeCB.Items[operation.SurgeryType.Value ? 2 : 1];
            SurgerySiteLK.Text = (!operation.SurgerySite.HasValue) ? NotSpecified : SurgerySiteCB.Items[operation.SurgerySite.Value + 1];
            // Free text takes priority over the index. Non-empty SurgeryLocationText is shown as
            // is; otherwise the index maps with the usual +1 offset.
            SurgeryLocationLK.Text = (StringServices.IsStringEmpty(operation.SurgeryLocationText)) ? (!operation.SurgeryLocationIndex.HasValue) ? NotSpecified : SurgeryLocationCB.Items[operation.SurgeryLocationIndex.Value + 1] : operation.SurgeryLocationText;
            AnesthesiaTypeLK.Text = (StringServices.IsStringEmpty(operation.AnesthesiaTypeText)) ? (!operation.AnesthesiaTypeIndex.HasValue) ? NotSpecified : AnesthesiaTypeCB.Items[operation.AnesthesiaTypeIndex.Value + 1] : operation.AnesthesiaTypeText;
            // The picker item and optional text are joined with " - ", so index 0 with text "X"
            // gives Items[1] + " - X". Text without an index still shows NotSpecified.
            OperationPlaceLK.Text = (!operation.OperationPlaceIndex.HasValue) ? NotSpecified : OperationPlaceCB.Items[operation.OperationPlaceIndex.Value + 1] + (StringServices.IsStringEmpty(operation.OperationPlaceText) ? "" : " - " + operation.OperationPlaceText);
            HPExamLK.Text = StringServices.IsStringEmpty(operation.HPExam) ? NotSpecified : operation.HPExam;
            CostLK.Text = (!operation.Cost.HasValue) ? NotSpecified : operation.Cost.ToString();
            NotesLK.Text = StringServices.IsStringEmpty(operation.Notes) ? NotSpecified : operation.Notes;
            FollowUpLK.Text = StringServices.IsStringEmpty(operation.FollowUp) ? NotSpecified : operation.FollowUp;
            // The grid is cleared so GetNextLocation starts filling from row 0, and the links of
            // an earlier operation go with it.
            ImgsGrid2.Children.Clear();
            AttachmentsFiles.Children.Clear();

            string patientFolderPath;
            using (var context = new DoctorDatabaseContext())
            {
                // The database context is used only to read the saving path. Each patient's
                // attachments live in a folder named by the patient id.
                patientFolderPath = Path.Combine(context.GetSavingPath(), operation.PatientId.ToString());
            }
            foreach (var item in operation.OperationsAttachments)
            {
                var OriginalImage = Path.Combine(patientFolderPath, item.FileName);
                var MinImage = Path.Combine(patientFolderPath, "Min" + item.FileName);

                // An attachment whose file is not on disk gets neither a thumbnail nor a link.
                if (File.Exists(OriginalImage))
                {
                    if (FileServices.IsFileImage(OriginalImage))
                    {
                        // The thumbnail is written once, as "Min" plus the file name beside the
                        // original, and later views reuse it.
                        if (!File.Exists(MinImage))
                        {
                            using (var input = new FileStream(OriginalImage, FileMode.Open, FileAccess.Read))
                            {
                                var scaledImageBytes = DependencyService.Get<PhotoResizer>().ResizeImage(input, 80f, 80f, 60);
                                using (var ms1 = new MemoryStream(scaledImageBytes))
                                {
                                    using (var fs = new FileStream(MinImage, FileMode.Create, FileAccess.Write))
                                        ms1.CopyTo(fs);
                                }
                            }
                        }
                        // ClassId carries the attachment id and BindingContext the full original
                        // path. SaveOperation_Click later reduces that path to a file name.
                        Image img = new Image() { WidthRequest = 80, HeightRequest = 80, Source = MinImage, ClassId = item.Id.ToString(), BindingContext = OriginalImage };
                        var loc = GetNextLocation();
                        ImgsGrid2.Children.Add(img, loc.Column, loc.Row);
                        AddClickToAttachment(img);
                    }
                    else
                    {
                        // Non-image files become blue text links in AttachmentsFiles instead of
                        // grid cells.
                        var link = new Label() { Text = item.FileName, BindingContext = OriginalImage, TextColor = Color.Blue };
                        AddClickToAttachment(link);
                        AttachmentsFiles.Children.Add(link);
                    }
                }
            }

            // Copying one resource value over another key restyles every view that uses these
            // keys. Here the info-label key receives the shown value and the picker key the hidden
            // value.
            Resources["InfoLabelsHidden"] = Resources["InfoLabelsShown"];
            Resources["PickersShown"] = Resources["PickersHidden"];
            // A single chained assignment hides every edit box, the date and time pickers, the
            // required markers, the add buttons and SaveAll.
            this.SurgeonNameTB.IsVisible = this.AssistantNameTB.IsVisible = this.AnesthetistNameTB.IsVisible = this.DiagnosisTB.IsVisible = this.OperationNameTB.IsVisible =
            this.DiagnosisRequired.IsVisible = this.OperationNameRequired.IsVisible =
            this.OperationDateDP.IsVisible = this.OperationTimeDP.IsVisible =
            this.SurgeryLocationTB.IsVisible = this.AnesthesiaTypeTB.IsVisible = this.OperationPlaceTB.IsVisible =
            this.HPExamTB.IsVisible = this.FollowUpTB.IsVisible = this.CostTB.IsVisible = this.NotesTB.IsVisible =
            this.AddOperationNameBtn.IsVisible = this.AddDiagnosisBtn.IsVisible =
            this.SaveAll.IsVisible = this.SurgeonNameRequired.IsVisible = false;
        }

        /// <summary>
        /// Scans rows from the top and columns 0 to 2 and returns the first empty cell, so gaps are
        /// filled before new rows are opened. For example, with children at (0,0), (0,1), (0,2) and
        /// (1,0), row 0 is full and the result is row 1, column 1.
        /// </summary>
        private ImageLocation GetNextLocation()
        {
            int Row = 0, Column;
            while (true)
            {
                if (ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 0).FirstOrDefault() == null)
                {
                    Column = 0;
                    break;
                }
                if (ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 1).FirstOrDefault() == null)
                {
                    Column = 1;
                    break;
                }
                if (ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 2).FirstOrDefault() == null)
                {
                    Column = 2;
                    break;
                }
                Row++;
            }
            return new ImageLocation() { Row = Row, Column = Column };
        }

        /// <summary>
        /// Every error label is updated first, so all invalid fields show at once. Then the view
        /// scrolls to the first failing field in form order and stops. The entity is built only
        /// when no errors remain.
        /// </summary>
        public async void SaveOperation_Click(object sender, EventArgs e)
        {
            // Cost stays 0 while the box is empty. Otherwise TryParse fills it using the current
            // culture.
            double Cost = 0;
            SurgeonNameError.IsVisible = SurgeonNameCB.SelectedIndex == -1 || (SurgeonNameTB.IsVisible && StringServices.IsStringEmpty(SurgeonNameTB.Text));
            DiagnosisError.IsVisible = StringServices.IsStringEmpty(DiagnosisTB.Text);
            OperationNameError.IsVisible = StringServices.IsStringEmpty(OperationNameTB.Text);
            SurgeryLocationError.IsVisible = SurgeryLocationTB.IsVisible && StringServices.IsStringEmpty(SurgeryLocationTB.Text);
            AnesthesiaTypeError.IsVisible = AnesthesiaTypeTB.IsVisible && StringServices.IsStringEmpty(AnesthesiaTypeTB.Text);
            // An empty cost is valid and is stored as null. Only non-empty text that does not
            // parse is an error.
            CostError.IsVisible = !(StringServices.IsStringEmpty(CostTB.Text)) && !Double.TryParse(CostTB.Text, out Cost);
            if (SurgeonNameError.IsVisible)
            {
                await MainScroller.ScrollToAsync(SurgeonNameCB, ScrollToPosition.Start, true);
                return;
            }
            if (DiagnosisError.IsVisible)
            {
                await MainScroller.ScrollToAsync(DiagnosisTB, ScrollToPosition.Start, true);
                return;
            }
            if (OperationNameError.IsVisible)
            {
                await MainScroller.ScrollToAsync(OperationNameTB, ScrollToPosition.Start, true);
                return;
            }
            if (SurgeryLocationError.IsVisible)
            {
                await MainScroller.ScrollToAsync(SurgeryLocationTB, ScrollToPosition.Start, true);
                return;
            }
            if (AnesthesiaTypeError.IsVisible)
            {
                await MainScroller.ScrollToAsync(AnesthesiaTypeTB, ScrollToPosition.Start, true);
                return;
            }
            if (CostError.IsVisible)
            {
                await MainScroller.ScrollToAsync(CostTB, ScrollToPosition.Start, true);
                return;
            }
            // The date picker supplies midnight of the chosen day, and the time picker adds the
            // time of day.
            DateTime operationDate = OperationDateDP.Date + OperationTimeDP.Time;
            // Picker indexes are mapped back with a minus-one offset, and both -1 (nothing picked)
            // and 0 become null. For example, SurgerySiteCB index 3 stores 2, which ShowOperation
            // shows as Items[3]. Free text is kept only when the selected index equals the index
            // held in the picker's BindingContext, which is the entry that reveals the text box.
            var op = new Operations
            {
                PatientId = PatientId,
                SurgeonName = SurgeonNameCB.SelectedIndex == 0 ? null : SurgeonNameTB.Text,
                AssistantName = StringServices.IsStringEmpty(AssistantNameTB.Text) ? null : AssistantNameTB.Text,
                AnesthetistName = AnesthetistNameTB.Text,
                Dignosis = DiagnosisTB.Text,
                OperationName = OperationNameTB.Text,
                OperationDate = operationDate,
                SurgeryType = SurgeryTypeCB.SelectedIndex == -1 || SurgeryTypeCB.SelectedIndex == 0 ? null : new Nullable<bool>(SurgeryTypeCB.SelectedIndex == 2),
                SurgerySite = SurgerySiteCB.SelectedIndex == -1 || SurgerySiteCB.SelectedIndex == 0 ? null : new Nullable<short>((short)(SurgerySiteCB.SelectedIndex - 1)),
                SurgeryLocationIndex = SurgeryLocationCB.SelectedIndex == -1 || SurgeryLocationCB.SelectedIndex == 0 ? null : new Nullable<short>((short)(SurgeryLocationCB.SelectedIndex - 1)),
                SurgeryLocationText = SurgeryLocationCB.SelectedIndex.ToString() == SurgeryLocationCB.BindingContext.ToString() ? SurgeryLocationTB.Text : null,
                AnesthesiaTypeIndex = AnesthesiaTypeCB.SelectedIndex == -1 || AnesthesiaTypeCB.SelectedIndex == 0 ? null : new Nullable<short>((short)(AnesthesiaTypeCB.SelectedIndex - 1)),
                AnesthesiaTypeText = AnesthesiaTypeCB.SelectedIndex.ToString() == AnesthesiaTypeCB.BindingContext.ToString() ? AnesthesiaTypeTB.Text : null,
                OperationPlaceIndex = OperationPlaceCB.SelectedIndex == -1 || OperationPlaceCB.SelectedIndex == 0 ? null : new Nullable<short>((short)(OperationPlaceCB.SelectedIndex - 1)),
                OperationPlaceText = OperationPlaceTB.IsVisible && !StringServices.IsStringEmpty(OperationPlaceTB.Text) ? OperationPlaceTB.Text : null,
                FollowUp = StringServices.IsStringEmpty(FollowUpTB.Text) ? null : FollowUpTB.Text,
                Cost = StringServices.IsStringEmpty(CostTB.Text) ? new Nullable<double>() : Cost,
                Notes = StringServices.IsStringEmpty(NotesTB.Text) ? null : NotesTB.Text
            };

            // Index 0 or none gives null and index 1 gives "No". A higher index gives the typed
            // text, or "Yes" when the box is empty. ShowOperation displays the stored string
            // unchanged.
            if (HPExamCB.SelectedIndex == -1 || HPExamCB.SelectedIndex == 0)
                op.HPExam = null;
            else if (HPExamCB.SelectedIndex == 1)
                op.HPExam = "No";
            else if (StringServices.IsStringEmpty(HPExamTB.Text))
                op.HPExam = "Yes";
            else
                op.HPExam = HPExamTB.Text;

            // Each grid child's BindingContext holds a full path. Only the file name is stored,
            // because ShowOperation rebuilds the path under the patient folder.
            foreach (View img in ImgsGrid2.Children)
            {
                op.OperationsAttachments.Add(new OperationsAttachments() { FileName = Path.GetFileName(img.BindingContext.ToString()) });
            }

            using (var context = new DoctorDatabaseContext())
            {
                context.Operations.Add(op);
                // The operation and the attachments in its navigation collection are inserted
                // together. SaveChanges gives op its Id, which ShowOperation copies into
                // OperationId.
                context.SaveChanges();
            }
            ShowOperation(op);
            // The Delete item is added once the operation exists in the database, because the
            // delete handler needs OperationId.
            var OperationDeleteBtn = new ToolbarItem() { Text = "Delete", Order = ToolbarItemOrder.Primary };
            OperationDeleteBtn.Clicked += OperationDeleteBtn_Click;
            ToolbarItems.Add(OperationDeleteBtn);
        }

        /// <summary>
        /// Picker positions line up with AllOperationsIds. Index -1 occurs when the delete handler
        /// clears the selection. Include loads the attachments before the context is disposed,
        /// because ShowOperation iterates them.
        /// </summary>
        private void OperationsCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((sender as Picker).SelectedIndex == -1)
                return;
            using (var context = new DoctorDatabaseContext())
            {
                long OpId = AllOperationsIds[(sender as Picker).SelectedIndex];
                ShowOperation(context.Operations.Where(x => x.Id == OpId).Include(x => x.OperationsAttachments).First());
            }
        }

        /// <summary>
        /// Runs on each Text change, so every ShowOperation assignment recolors the label: grey for
        /// NotSpecified, blue for any other text.
        /// </summary>
        private void LabelInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Text")
            {
                var lbl = sender as Label;
                if (lbl.Text != NotSpecified)
                {
                    lbl.TextColor = Color.FromRgb(0, 174, 231);
                }
                else
                {
                    lbl.TextColor = Color.FromRgb(211, 211, 211);
                }
            }
        }

        /// <summary>
        /// The picker's BindingContext holds a threshold index as text. The second child of the
        /// grandparent StackLayout is shown when the selection is at or past it. With "3", indexes
        /// 3 and 4 show it and index 2 hides it.
        /// </summary>
        private void Pick_SelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = sender as Picker;

            (picker.Parent.Parent as StackLayout)
                .Children[1]
                .IsVisible = picker.SelectedIndex >= int.Parse(picker.BindingContext.ToString());
        }

        /// <summary>
        /// A stub entity carrying only the key is attached and removed, so the row is deleted
        /// without being loaded first.
        /// </summary>
        private async void OperationDeleteBtn_Click(object sender, EventArgs e)
        {
            if (await DisplayAlert("Confirm Delete !", "Are you sure you want to delete the information of this visit ?", "Yes", "No"))
            {
                using (var context = new DoctorDatabaseContext())
                {
                    var op = new Operations { Id = OperationId };
                    context.Operations.Attach(op);
                    context.Operations.Remove(op);
                    context.SaveChanges();
                }
                // With zero or one entries there is nothing left to show, so the page is popped.
                if (OperationsCB.Items.Count == 0 || OperationsCB.Items.Count == 1)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    // Both lists are trimmed at the same index so that picker positions keep
                    // matching ids.
                    AllOperationsIds.RemoveAt(OperationsCB.SelectedIndex);
                    OperationsCB.Items.RemoveAt(OperationsCB.SelectedIndex);
                    string tmp = OperationsCB.SelectedItem.ToString();
                    // Clearing and then reselecting tmp changes the selection twice. The -1 pass
                    // returns early in OperationsCB_SelectedIndexChanged, and the second pass
                    // shows the operation for tmp.
                    OperationsCB.SelectedIndex = -1;
                    OperationsCB.SelectedItem = tmp;
                }
            }
        }

        private void SurgeonName_Clicked(object sender, EventArgs e)
        {
            // A visible picker means an edit is already open, and this check keeps a second
            // Save/Cancel row from being added.
            if (SurgeonNameCB.IsVisible)
                return;

            var shownViews = new List<View>() { SurgeonNameCB };

            // Label text equal to Items[0] means no name is stored. Any other text selects index 1
            // and pre-fills the text box.
            if (SurgeonNameLK.Text == SurgeonNameCB.Items[0])
            {
                SurgeonNameCB.SelectedIndex = 0;
            }
            else
            {
                SurgeonNameCB.SelectedIndex = 1;
                SurgeonNameTB.Text = SurgeonNameLK.Text;
                shownViews.Add(SurgeonNameTB);
            }

            CommonTasks.ShowHideListOfControls(shownViews, new List<View>() { SurgeonNameLK });
            SurgeonNameCB.Focus();

            var ParentView = SurgeonNameTB.Parent as StackLayout;
            var SaveView = CommonTasks.SaveButtonView();
            var CancelView = CommonTasks.CancelButtonView();
            var stckView = CommonTasks.ContainerStackLayout(); stckView.Children.Add(SaveView); stckView.Children.Add(CancelView);
            // The Save/Cancel row goes under the text box's parent. Both handlers remove it on
            // exit, which restores the read-only state.
            ParentView.Children.Add(stckView);

            CancelView.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(stckView);
                CommonTasks.ShowHideListOfControls(new List<View>() { SurgeonNameLK }, new List<View> { SurgeonNameCB, SurgeonNameTB, SurgeonNameError });
            };
            SaveView.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // The name is required only when the text box is visible. Index 0 saves null.
                SurgeonNameError.IsVisible = SurgeonNameTB.IsVisible && StringServices.IsStringEmpty(SurgeonNameTB.Text);
                if (SurgeonNameError.IsVisible)
                    return;
                ParentView.Children.Remove(stckView);
                using (var context = new DoctorDatabaseContext())
                {
                    // Only SurgeonName is marked modified, so the update writes that column alone.
                    // The stub relies on OperationId set by ShowOperation.
                    var op = new Operations { Id = OperationId, SurgeonName = (SurgeonNameCB.SelectedIndex == 0 ? null : this.SurgeonNameTB.Text) };
                    context.Operations.Attach(op);
                    context.Entry(op).Property(x => x.SurgeonName).IsModified = true;
                    context.SaveChanges();
                    SurgeonNameLK.Text = StringServices.IsStringEmpty(op.SurgeonName) ? SurgeonNameCB.Items[0] : op.SurgeonName;
                }
                CommonTasks.ShowHideListOfControls(new List<View>() { SurgeonNameLK }, new List<View> { SurgeonNameCB, SurgeonNameTB, SurgeonNameError });
            };
        }
    }
}
