/*
 * Handles the save and cancel actions for three inline-edited fields of one operation record:
 * surgery location, anesthesia type and operation place. Each field has a label (LK), a picker
 * (CB) and a free-text box (TB). Cancel removes the passed-in button row, then calls
 * CommonTasks.ShowHideListOfControls with the label in the first list and the editors in the
 * second. Save validates where needed and writes only that field's two columns for OperationId
 * through a new database context. It then refreshes the label and makes the same
 * ShowHideListOfControls call.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace DrareTor.Pages
{
    public partial class OperationsPage : ContentPage
    {
        /// <summary>
        /// Pairs a grid row with a grid column.
        /// </summary>
        private class ImageLocation
        {
            public int Row { get; set; }
            public int Column { get; set; }
        }

        private void CancelSurgeryLocationEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderCancelBtn, EventArgs eCancelBtn)
        {
            ParentView.Children.Remove(buttonsLayout);

            CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLocationLK }, new List<View> { SurgeryLocationCB, SurgeryLocationTB, SurgeryLocationError });
        }

        private void SaveSurgeryLocationEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderSaveBtn, EventArgs eSaveBtn)
        {
            SurgeryLocationError.IsVisible = false;
            // The error appears only when the free-text box is visible and its text is empty.
            SurgeryLocationError.IsVisible = SurgeryLocationTB.IsVisible && StringServices.IsStringEmpty(SurgeryLocationTB.Text);

            // Returning here keeps the button row and editors on screen so the user can correct
            // the entry.
            if (SurgeryLocationError.IsVisible)
                return;

            ParentView.Children.Remove(buttonsLayout);

            using (DoctorDatabaseContext dbContext = new DoctorDatabaseContext())
            {
                // This is a stub keyed by OperationId and not a loaded row. Picker position 0 and
                // no selection (-1) both store null, and other positions are shifted down by one,
                // so position 3 is stored as 2.
                Operations operations = new Operations { Id = OperationId };
                operations.SurgeryLocationIndex = SurgeryLocationCB.SelectedIndex != -1 && SurgeryLocationCB.SelectedIndex != 0 ? (short?)(SurgeryLocationCB.SelectedIndex - 1) : (short?)null;
                // BindingContext holds the picker position that means free text, compared as
                // strings. With BindingContext "5" and SelectedIndex 5 the text is saved. Any
                // other choice stores null, which clears text saved earlier.
                operations.SurgeryLocationText = SurgeryLocationCB.SelectedIndex.ToString() == SurgeryLocationCB.BindingContext.ToString() ? SurgeryLocationTB.Text : null;

                // Attaching the stub and flagging just these two properties makes SaveChanges
                // update only those columns without reading the row first.
                dbContext.Operations.Attach(operations);
                dbContext.Entry(operations).Property(x => x.SurgeryLocationIndex).IsModified = true;
                dbContext.Entry(operations).Property(x => x.SurgeryLocationText).IsModified = true;
                dbContext.SaveChanges();

                // Saved text takes priority. Otherwise the stored index plus one maps back to the
                // picker item, and NotSpecified is shown when both are empty.
                SurgeryLocationLK.Text = !StringServices.IsStringEmpty(operations.SurgeryLocationText) ? operations.SurgeryLocationText : operations.SurgeryLocationIndex != null ? SurgeryLocationCB.Items[(int)operations.SurgeryLocationIndex + 1] : NotSpecified;
            }

            CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLocationLK }, new List<View> { SurgeryLocationCB, SurgeryLocationTB, SurgeryLocationError });
        }

        private void CancelAnesthesiaTypeEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderCancelBtn, EventArgs eCancelBtn)
        {
            ParentView.Children.Remove(buttonsLayout);

            CommonTasks.ShowHideListOfControls(new List<View> { AnesthesiaTypeLK }, new List<View> { AnesthesiaTypeCB, AnesthesiaTypeTB, AnesthesiaTypeError });
        }

        private void SaveAnesthesiaTypeEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderSaveBtn, EventArgs eSaveBtn)
        {
            AnesthesiaTypeError.IsVisible = false;
            // The same validation as for surgery location: an empty, visible text box blocks the
            // save.
            AnesthesiaTypeError.IsVisible = AnesthesiaTypeTB.IsVisible && StringServices.IsStringEmpty(AnesthesiaTypeTB.Text);

            if (AnesthesiaTypeError.IsVisible)
                return;

            ParentView.Children.Remove(buttonsLayout);

            using (DoctorDatabaseContext dbContext = new DoctorDatabaseContext())
            {
                Operations operations = new Operations { Id = OperationId };
                // The index is stored one below the picker position, and positions 0 and -1 become
                // null.
                operations.AnesthesiaTypeIndex = AnesthesiaTypeCB.SelectedIndex != -1 && AnesthesiaTypeCB.SelectedIndex != 0 ? (short?)(AnesthesiaTypeCB.SelectedIndex - 1) : (short?)null;
                // Text is kept only when the selection equals the free-text position held in
                // BindingContext.
                operations.AnesthesiaTypeText = AnesthesiaTypeCB.SelectedIndex.ToString() == AnesthesiaTypeCB.BindingContext.ToString() ? AnesthesiaTypeTB.Text : null;

                dbContext.Operations.Attach(operations);
                dbContext.Entry(operations).Property(x => x.AnesthesiaTypeIndex).IsModified = true;
                dbContext.Entry(operations).Property(x => x.AnesthesiaTypeText).IsModified = true;
                dbContext.SaveChanges();

                // The label shows the text first, then the picker item at the stored index plus
                // one, then NotSpecified.
                AnesthesiaTypeLK.Text = !StringServices.IsStringEmpty(operations.AnesthesiaTypeText) ? operations.AnesthesiaTypeText : operations.AnesthesiaTypeIndex != null ? AnesthesiaTypeCB.Items[(int)operations.AnesthesiaTypeIndex + 1] : NotSpecified;
            }

            CommonTasks.ShowHideListOfControls(new List<View> { AnesthesiaTypeLK }, new List<View> { AnesthesiaTypeCB, AnesthesiaTypeTB, AnesthesiaTypeError });
        }

        private void CancelOperationPlaceEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderCancelBtn, EventArgs eCancelBtn)
        {
            ParentView.Children.Remove(buttonsLayout);

            CommonTasks.ShowHideListOfControls(new List<View> { OperationPlaceLK }, new List<View> { OperationPlaceCB, OperationPlaceTB });
        }

        private void SaveOperationPlaceEdit(StackLayout ParentView, StackLayout buttonsLayout, object senderSaveBtn, EventArgs eSaveBtn)
        {
            // This field has no validation, so the button row is removed at once.
            ParentView.Children.Remove(buttonsLayout);

            using (DoctorDatabaseContext dbContext = new DoctorDatabaseContext())
            {
                Operations operations = new Operations { Id = OperationId };
                operations.OperationPlaceIndex = OperationPlaceCB.SelectedIndex != -1 && OperationPlaceCB.SelectedIndex != 0 ? (short?)(OperationPlaceCB.SelectedIndex - 1) : (short?)null;
                // Text is saved whenever the box is visible and not empty, whatever the picker
                // choice.
                operations.OperationPlaceText = OperationPlaceTB.IsVisible && !StringServices.IsStringEmpty(OperationPlaceTB.Text) ? OperationPlaceTB.Text : null;

                dbContext.Operations.Attach(operations);
                dbContext.Entry(operations).Property(x => x.OperationPlaceIndex).IsModified = true;
                dbContext.Entry(operations).Property(x => x.OperationPlaceText).IsModified = true;
                dbContext.SaveChanges();

                // The label joins the picker item and the text. Stored index 1 with text "A" gives
                // Items[2] + " - A". A null index shows NotSpecified even if text was saved.
                OperationPlaceLK.Text = operations.OperationPlaceIndex != null ? OperationPlaceCB.Items[(int)operations.OperationPlaceIndex + 1] + (StringServices.IsStringEmpty(operations.OperationPlaceText) ? "" : " - " + operations.OperationPlaceText) : NotSpecified;
            }

            CommonTasks.ShowHideListOfControls(new List<View> { OperationPlaceLK }, new List<View> { OperationPlaceCB, OperationPlaceTB });
        }
    }
}
