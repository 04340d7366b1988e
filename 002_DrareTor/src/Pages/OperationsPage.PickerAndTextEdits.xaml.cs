/*
 * Lets the user edit four fields of one operation record in place. Each handler swaps a read-only
 * label for a picker, and where needed a text box, then adds a row with Save and Cancel buttons to
 * the text box's parent StackLayout. Cancel removes that row and shows the label again. Save
 * writes only the edited columns of the row identified by OperationId and rebuilds the label from
 * what was saved. Three handlers read the stored values from the database before editing, while
 * the HP exam handler rebuilds its editor from the label text alone.
 */
using DrareTor.Database;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    public partial class OperationsPage : ContentPage
    {
        /// <summary>
        /// Opens the surgery location editor. A stored SurgeryLocationText takes precedence over
        /// the stored index: the picker jumps to its last item and the text box is shown with that
        /// text.
        /// </summary>
        void SurgeryLocation_Clicked(object sender, EventArgs e)
        {
            // The picker is visible only while the editor is open, so returning here stops a
            // second tap from adding another Save/Cancel row and another pair of handlers.
            if (SurgeryLocationCB.IsVisible) return;
            List<View> shownViews = new List<View> { SurgeryLocationCB };
            using (var db = new DoctorDatabaseContext())
            {
                // First throws if no operation has this OperationId, so the page must be showing
                // an existing row.
                var ResultItem = db.Operations.Where(x => x.Id == OperationId)
                    .Select(x => new { x.SurgeryLocationIndex, x.SurgeryLocationText }).First();
                // Picker items are offset by one from stored indexes, so a stored 2 selects
                // Items[3].
                SurgeryLocationCB.SelectedItem = ResultItem.SurgeryLocationIndex == null ? "" : SurgeryLocationCB.Items[ResultItem.SurgeryLocationIndex.Value + 1];
                if(!StringServices.IsStringEmpty(ResultItem.SurgeryLocationText))
                {
                    SurgeryLocationTB.Text = ResultItem.SurgeryLocationText;
                    SurgeryLocationCB.SelectedItem = SurgeryLocationCB.Items.Last();
                    shownViews.Add(SurgeryLocationTB);
                }
                CommonTasks.ShowHideListOfControls(shownViews, new List<View> { SurgeryLocationLK });
            }
            SurgeryLocationCB.Focus();
            StackLayout SubDetailStackLayout = CommonTasks.ContainerStackLayout();
            var SaveBTN = CommonTasks.SaveButtonView();
            var CancelBTN = CommonTasks.CancelButtonView();
            SubDetailStackLayout.Children.Add(SaveBTN);
            SubDetailStackLayout.Children.Add(CancelBTN);
            // The buttons go into the same StackLayout that holds the text box. If that parent is
            // any other layout, the as cast gives null and the next line throws.
            StackLayout ParentView = this.SurgeryLocationTB.Parent as StackLayout;
            ParentView.Children.Add(SubDetailStackLayout);
            // Each opening of the editor creates fresh buttons, so these closures are attached
            // once and are discarded along with the row.
            CancelBTN.Clicked += (senderCancelBtn, eCancelBtn) =>
            {

                ParentView.Children.Remove(SubDetailStackLayout);
                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLocationLK }, new List<View> { SurgeryLocationCB, SurgeryLocationTB, SurgeryLocationError });
            };
            SaveBTN.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                SurgeryLocationError.IsVisible = false;
                // Resetting first makes the error reflect only this attempt. A visible but empty
                // text box blocks saving and leaves the editor open.
                SurgeryLocationError.IsVisible = SurgeryLocationTB.IsVisible && StringServices.IsStringEmpty(SurgeryLocationTB.Text);
                if (SurgeryLocationError.IsVisible) return;
                ParentView.Children.Remove(SubDetailStackLayout);
                using (var db = new DoctorDatabaseContext())
                {
                    // Picker index 0 and no selection both store a null index. The text is kept
                    // only when the selected index, as a string, equals the picker's
                    // BindingContext as a string, so choosing any other item clears the stored
                    // text.
                    var Operation = new Operations
                    {
                        Id = OperationId,
                        SurgeryLocationIndex = SurgeryLocationCB.SelectedIndex == -1 || SurgeryLocationCB.SelectedIndex == 0 ? (short?) null :
                        (short)(SurgeryLocationCB.SelectedIndex - 1),
                        SurgeryLocationText = SurgeryLocationCB.SelectedIndex.ToString() == SurgeryLocationCB.BindingContext.ToString() ? SurgeryLocationTB.Text : null
                };
                    // Attaching marks the key-only stub Unchanged. Flagging the two properties as
                    // modified makes SaveChanges update just these columns, including writes of
                    // null, without reading the row first.
                    db.Operations.Attach(Operation);
                    db.Entry(Operation).Property(x => x.SurgeryLocationIndex).IsModified = true;
                    db.Entry(Operation).Property(x => x.SurgeryLocationText).IsModified = true;
                    db.SaveChanges();
                    // Saved text wins over the picker item. For example, index 1 with empty text
                    // shows Items[2], and no index with no text shows NotSpecified.
                    SurgeryLocationLK.Text = StringServices.IsStringEmpty(Operation.SurgeryLocationText) ? Operation.SurgeryLocationIndex != null ?
                        SurgeryLocationCB.Items[Operation.SurgeryLocationIndex.Value + 1] : NotSpecified : Operation.SurgeryLocationText;
                }
                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryLocationLK }, new List<View> { SurgeryLocationCB, SurgeryLocationTB, SurgeryLocationError });
            };
        }
        /// <summary>
        /// Follows the same flow as the surgery location editor, except that a stored text does not
        /// move the picker to its last item. The picker keeps the stored index and the text box is
        /// simply shown as well.
        /// </summary>
        void AnesthesiaType_Clicked(object sender, EventArgs e)
        {
            if (AnesthesiaTypeCB.IsVisible) return;
            List<View> shownViews = new List<View> { AnesthesiaTypeCB };
            using (var db = new DoctorDatabaseContext())
            {
                var ResultItem = db.Operations.Where(x => x.Id == OperationId)
                    .Select(x => new { x.AnesthesiaTypeIndex, x.AnesthesiaTypeText }).First();
                AnesthesiaTypeCB.SelectedItem = ResultItem.AnesthesiaTypeIndex == null ? "" : AnesthesiaTypeCB.Items[ResultItem.AnesthesiaTypeIndex.Value + 1];
                if (!StringServices.IsStringEmpty(ResultItem.AnesthesiaTypeText))
                {
                    AnesthesiaTypeTB.Text = ResultItem.AnesthesiaTypeText;
                    shownViews.Add(AnesthesiaTypeTB);
                }
                CommonTasks.ShowHideListOfControls(shownViews, new List<View> { AnesthesiaTypeLK });
            }
            AnesthesiaTypeCB.Focus();
            StackLayout SubDetailStackLayout = CommonTasks.ContainerStackLayout();
            var SaveBTN = CommonTasks.SaveButtonView();
            var CancelBTN = CommonTasks.CancelButtonView();
            SubDetailStackLayout.Children.Add(SaveBTN);
            SubDetailStackLayout.Children.Add(CancelBTN);
            StackLayout ParentView = this.AnesthesiaTypeTB.Parent as StackLayout;
            ParentView.Children.Add(SubDetailStackLayout);
            CancelBTN.Clicked += (senderCancelBtn, eCancelBtn) =>
            {

                ParentView.Children.Remove(SubDetailStackLayout);
                CommonTasks.ShowHideListOfControls(new List<View> { AnesthesiaTypeLK }, new List<View> { AnesthesiaTypeCB, AnesthesiaTypeTB, AnesthesiaTypeError });
            };
            SaveBTN.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                AnesthesiaTypeError.IsVisible = false;
                // An empty text box that is visible shows the error and keeps the editor open, as
                // it does for surgery location.
                AnesthesiaTypeError.IsVisible = AnesthesiaTypeTB.IsVisible && StringServices.IsStringEmpty(AnesthesiaTypeTB.Text);
                if (AnesthesiaTypeError.IsVisible) return;
                ParentView.Children.Remove(SubDetailStackLayout);
                using (var db = new DoctorDatabaseContext())
                {
                    // The text survives only if the selected index matches the picker's
                    // BindingContext, compared as strings. Picker index 0 or no selection stores a
                    // null index.
                    var Operation = new Operations
                    {
                        Id = OperationId,
                        AnesthesiaTypeIndex = AnesthesiaTypeCB.SelectedIndex == -1 || AnesthesiaTypeCB.SelectedIndex == 0 ? (short?)null :
                        (short)(AnesthesiaTypeCB.SelectedIndex - 1),
                        AnesthesiaTypeText = AnesthesiaTypeCB.SelectedIndex.ToString() == AnesthesiaTypeCB.BindingContext.ToString() ? 
                        AnesthesiaTypeTB.Text : null
                    };
                    db.Operations.Attach(Operation);
                    db.Entry(Operation).Property(x => x.AnesthesiaTypeIndex).IsModified = true;
                    db.Entry(Operation).Property(x => x.AnesthesiaTypeText).IsModified = true;
                    db.SaveChanges();
                    // The label shows the saved text if there is any, otherwise the picker item
                    // for the index, otherwise NotSpecified.
                    AnesthesiaTypeLK.Text = StringServices.IsStringEmpty(Operation.AnesthesiaTypeText) ? Operation.AnesthesiaTypeIndex != null ?
                        AnesthesiaTypeCB.Items[Operation.AnesthesiaTypeIndex.Value + 1] : NotSpecified : Operation.AnesthesiaTypeText;
                }
                CommonTasks.ShowHideListOfControls(new List<View> { AnesthesiaTypeLK }, new List<View> { AnesthesiaTypeCB, AnesthesiaTypeTB, AnesthesiaTypeError });
            };
        }
        /// <summary>
        /// Opens the operation place editor. A NotSpecified label skips the database read, and the
        /// text is added to the chosen item as a detail instead of replacing it.
        /// </summary>
        void OperationPlace_Clicked(object sender, EventArgs e)
        {
            if (OperationPlaceCB.IsVisible) return;
            List<View> shownViews = new List<View> { OperationPlaceCB };
            // A NotSpecified label is taken to mean nothing is stored, so the picker and text are
            // cleared without opening the database.
            if (OperationPlaceLK.Text == NotSpecified)
            {
                OperationPlaceCB.SelectedIndex = -1;
                OperationPlaceTB.Text = null;
            }
            else
            {
                using (var db = new DoctorDatabaseContext())
                {
                    // FirstOrDefault together with the null check leaves the picker untouched when
                    // the row is missing.
                    var ResultItem = db.Operations.Where(x => x.Id == OperationId)
                        .Select(x => new { x.OperationPlaceIndex, x.OperationPlaceText }).FirstOrDefault();
                    if (ResultItem != null)
                        if (ResultItem.OperationPlaceIndex != null)
                        {
                            // The index is known to be non-null here, so the fallback never
                            // applies. A stored 0 selects picker item 1.
                            OperationPlaceCB.SelectedIndex = ResultItem.OperationPlaceIndex + 1 ?? default(int);
                            // Picker index 1 (stored index 0) never shows the text box on open.
                            // From picker index 2 upward, the stored text is loaded and shown.
                            if (OperationPlaceCB.SelectedIndex > 1)
                            {
                                OperationPlaceTB.Text = ResultItem.OperationPlaceText;
                                shownViews.Add(OperationPlaceTB);
                            }
                        }
                }
            }
            CommonTasks.ShowHideListOfControls(shownViews, new List<View> { OperationPlaceLK});
            OperationPlaceCB.Focus();
            StackLayout SubDetailStackLayout = CommonTasks.ContainerStackLayout();
            var SaveBTN = CommonTasks.SaveButtonView();
            var CancelBTN = CommonTasks.CancelButtonView();
            SubDetailStackLayout.Children.Add(SaveBTN);
            SubDetailStackLayout.Children.Add(CancelBTN);
            StackLayout ParentView = this.OperationPlaceTB.Parent as StackLayout;
            ParentView.Children.Add(SubDetailStackLayout);
            CancelBTN.Clicked += (senderCancelBtn, eCancelBtn) =>
            {

                ParentView.Children.Remove(SubDetailStackLayout);
                // This editor has no error view, so Cancel hides only the picker and the text box.
                CommonTasks.ShowHideListOfControls(new List<View> { OperationPlaceLK }, new List<View> { OperationPlaceCB, OperationPlaceTB });
            };
            // There is no validation here: a hidden or empty text box simply stores null text.
            SaveBTN.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(SubDetailStackLayout);
                using (var db = new DoctorDatabaseContext())
                {
                    var Operation = new Operations
                    {
                        Id = OperationId,
                        OperationPlaceIndex = OperationPlaceCB.SelectedIndex == -1 || OperationPlaceCB.SelectedIndex == 0 ? (short?)null : (short)(OperationPlaceCB.SelectedIndex - 1),
                        OperationPlaceText = OperationPlaceTB.IsVisible && !StringServices.IsStringEmpty(OperationPlaceTB.Text) ?
                        OperationPlaceTB.Text : null
                    };

                    db.Operations.Attach(Operation);
                    db.Entry(Operation).Property(x => x.OperationPlaceIndex).IsModified = true;
                    db.Entry(Operation).Property(x => x.OperationPlaceText).IsModified = true;
                    db.SaveChanges();
                    // The label joins the item and the text, so stored index 2 with text "X" shows
                    // Items[3] followed by " - X". A null index shows NotSpecified even when text
                    // was saved.
                    OperationPlaceLK.Text = Operation.OperationPlaceIndex != null ? 
                        OperationPlaceCB.Items[Operation.OperationPlaceIndex.Value + 1] + 
                        (StringServices.IsStringEmpty(Operation.OperationPlaceText) ? "" : " - " +
                        Operation.OperationPlaceText) : NotSpecified;
                }
                CommonTasks.ShowHideListOfControls(new List<View> { OperationPlaceLK }, new List<View> { OperationPlaceCB, OperationPlaceTB });
            };
        }
        /// <summary>
        /// Edits the HPExam column, which ends up null, "No", "Yes" or free text. The editor state
        /// comes from the label, not the database, so the label must show the stored value when
        /// this runs.
        /// </summary>
        void HPExam_Clicked(object sender, EventArgs e)
        {
            if (HPExamCB.IsVisible) return;
            // A label equal to picker item 1 or 2 selects that item with an empty text box. Any
            // other text is treated as the free text of item 2, which is selected with the text
            // box shown and filled.
            if (HPExamLK.Text == NotSpecified)
                HPExamCB.SelectedIndex = -1;
            else if (HPExamLK.Text == HPExamCB.Items[1] || HPExamLK.Text == HPExamCB.Items[2])
            {
                HPExamCB.SelectedItem = HPExamLK.Text;
                HPExamTB.Text = null;
            }
            else
            {
                HPExamCB.SelectedItem = HPExamCB.Items[2];
                HPExamTB.IsVisible = true;
                HPExamTB.Text = HPExamLK.Text;
            }
            CommonTasks.ShowHideListOfControls(new List<View> { HPExamCB }, new List<View> { HPExamLK });
            HPExamCB.Focus();
            StackLayout SubDetailStackLayout = CommonTasks.ContainerStackLayout();
            var SaveBTN = CommonTasks.SaveButtonView();
            var CancelBTN = CommonTasks.CancelButtonView();
            SubDetailStackLayout.Children.Add(SaveBTN);
            SubDetailStackLayout.Children.Add(CancelBTN);
            StackLayout ParentView = this.HPExamTB.Parent as StackLayout;
            ParentView.Children.Add(SubDetailStackLayout);
            CancelBTN.Clicked += (senderCancelBtn, eCancelBtn) =>
            {

                ParentView.Children.Remove(SubDetailStackLayout);
                CommonTasks.ShowHideListOfControls(new List<View> { HPExamLK }, new List<View> { HPExamCB, HPExamTB });
            };
            SaveBTN.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(SubDetailStackLayout);
                using (var db = new DoctorDatabaseContext())
                {
                    var Operation = new Operations
                    {
                        Id = OperationId
                    };
                    // Picker index 0 or no selection stores null, and index 1 stores "No". Any
                    // higher index stores the typed text, or "Yes" when the text box is empty.
                    if (HPExamCB.SelectedIndex == -1 || HPExamCB.SelectedIndex == 0)
                        Operation.HPExam = null;
                    else if (HPExamCB.SelectedIndex == 1)
                        Operation.HPExam = "No";
                    else
                        Operation.HPExam =  StringServices.IsStringEmpty(HPExamTB.Text)?"Yes": HPExamTB.Text;
                    // The label shows the stored string itself. Reopening then compares that
                    // string with Items[1] and Items[2] to choose the branch above.
                    HPExamLK.Text = StringServices.IsStringEmpty(Operation.HPExam) ? NotSpecified : Operation.HPExam;
                    db.Operations.Attach(Operation);
                    // Only HPExam is marked modified, so the default values in the stub's other
                    // properties are not written.
                    db.Entry(Operation).Property(x => x.HPExam).IsModified = true;
                    db.SaveChanges();
                }
                CommonTasks.ShowHideListOfControls(new List<View> { HPExamLK }, new List<View> { HPExamCB, HPExamTB });
            };
        }
    }
}
