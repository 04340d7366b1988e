/*
 * Builds and manages the custom-field frames shown on the visit page, deletes a visit with its
 * attachment files, and edits single visit columns inline. Each custom field definition arrives as
 * an XElement and becomes one Frame in CustomFieldsStack; the frame's BindingContext (element name
 * plus "Frame") is the key that lookups, removal and duplicate checks all share. A toolbar item
 * whose text matches the field's Name attribute is marked with a check while its frame is shown,
 * and the check is stripped when the frame is removed. Inline edits swap a label for an input
 * view, add Save/Cancel buttons, and write the result straight to the Visitors table by raw SQL.
 */
using DrareTor.CustomControls;
using DrareTor.Database;
using Plugin.Media;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using DrareTor.Services;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        #region Custom fields
        /// <summary>
        /// Builds one frame for a field definition: a group element with child elements gets a
        /// title and one row per sub-field, while an element without children gets a single row
        /// whose controls depend on its Type attribute.
        /// </summary>
        private void AddOneCustomFieldInMainTable(XElement Field)
        {
            // Adding is idempotent: if a frame with the same key is already in CustomFieldsStack,
            // nothing is built and the toolbar text is left unchanged.
            if (CheckIfFieldExists(Field.Name.LocalName + "Frame"))
                return;

            // ClassId stores the child-element count as text, e.g. "3" for a group with three
            // sub-fields or "0" for a single field, and BindingContext stores the key that
            // CheckIfFieldExists and CheckIfFieldExistsAndGetIndex compare against.
            Frame parentFrame = new Frame { ClassId = Field.Elements().Count().ToString(), BindingContext = Field.Name.LocalName + "Frame" };
            StackLayout MainContainerStack = new StackLayout() { Orientation = StackOrientation.Vertical };
            StackLayout FieldStack = new StackLayout();
            var TapRecognizer = new TapGestureRecognizer();
            TapRecognizer.Tapped += CustomFields_Clicked;
            parentFrame.GestureRecognizers.Add(TapRecognizer);

            // For a new visit (VisitId 0) the input controls are shown and the value labels
            // hidden; for a stored visit this flips so saved values are displayed instead.
            bool IsInputOnly = true;
            XElement storedField = null;
            if (VisitId != 0)
            {
                IsInputOnly = false;

                using (var Context = new DoctorDatabaseContext())
                {
                    // First throws if no Visitors row has VisitId, so the page must already hold
                    // an existing visit id here.
                    var VisitCustomFields = Context.Visitors.Where(x => x.Id == VisitId).First().CutomFields;
                    // The stored value is looked up by the same element name as the field
                    // definition; if the visit has no XML or lacks that element, storedField stays null
                    // and every label falls back to NotSpecified.
                    if (!string.IsNullOrEmpty(VisitCustomFields) && !string.IsNullOrWhiteSpace(VisitCustomFields))
                        storedField = XElement.Parse(VisitCustomFields).Element(Field.Name.LocalName);
                }
            }


            if (Field.Elements().Count() != 0)
            {
                var StackStyle = new Style(typeof(StackLayout)) { Setters = { new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Horizontal } } };
                var LabelStyle = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.MarginProperty, Value = new Thickness() } } };
                FieldStack.Orientation = StackOrientation.Vertical;
                FieldStack.Resources = new ResourceDictionary() { { "StackStyle", StackStyle }, { "LabelStyle", LabelStyle } };


                // The group title comes from the Name attribute, so a definition without Name
                // throws before the frame is added.
                MainContainerStack.Children.Add(new Label() { Style = (Style)Application.Current.Resources["LabelInfo"], Text = Field.Attribute("Name").Value, Margin = new Thickness(0, 0, 0, 0) });
                foreach (var subField in Field.Elements())
                {
                    StackLayout subFieldStack = new StackLayout() { Orientation = StackOrientation.Horizontal};


                    FieldStack.Children.Add(subFieldStack);
                    subFieldStack.Children.Add(new Label() { Style = (Style)Application.Current.Resources["LabelInfo"], Text = subField.Attribute("Name").Value, HorizontalOptions = LayoutOptions.Start });

                    // The label shows the stored sub-element's text, or NotSpecified when the
                    // visit is new, has no stored group, lacks this sub-element or holds an empty
                    // value; its BindingContext keeps the sub-field's element name.
                    Label TextLabel = new Label() { Text = (VisitId == 0 || storedField == null || storedField.Element(subField.Name.LocalName) == null || storedField.Element(subField.Name.LocalName).Value.IsStringEmpty()) ? NotSpecified : storedField.Element(subField.Name.LocalName).Value,
                                                    Margin = new Thickness(0, 10, 0, 10), IsVisible = !IsInputOnly, BindingContext = subField.Name.LocalName};
                    SetLabelColor(TextLabel);
                    TextLabel.SetDynamicResource(VisualElement.StyleProperty, "InfoLabelsHidden");
                    TextLabel.PropertyChanged += LabelInfo_PropertyChanged;
                    // A missing Type attribute or a non-numeric value throws here, so no partly
                    // built frame ever reaches CustomFieldsStack.
                    int FieldType = int.Parse(subField.Attribute("Type").Value);
                    CustomNumericEntry ValueEntry = new CustomNumericEntry() { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = IsInputOnly, BindingContext = FieldType };
                    switch (FieldType)
                    {
                        case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Integer:
                        case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Decimal:
                            subFieldStack.Children.Add(ValueEntry);
                            subFieldStack.Children.Add(TextLabel);
                            // Numeric rows end with an error label after the entry and the value
                            // label, making three or four children per row with the name label
                            // first.
                            subFieldStack.Children.Add(new Label { Text = "Incorrect value.", Style = (Style)Application.Current.Resources["ErrorLabel"], HorizontalOptions = LayoutOptions.End });
                            break;
                        case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.String:
                            ValueEntry.Keyboard = Keyboard.Text; 
                                subFieldStack.Children.Add(ValueEntry); subFieldStack.Children.Add(TextLabel); break;
                        case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Text:
                            // Inside a group the Text type is shown as a picker, not an editor,
                            // and the value label follows it in the same row.
                            Picker TypePicker = new Picker { IsVisible = IsInputOnly, BindingContext = FieldType};
                            TypePicker.SetDynamicResource(VisualElement.StyleProperty, "PickersShown");
                            // The sub-field's own text lists the choices one per line, so
                            // "Low\nHigh" gives a picker with two items; an empty line becomes an
                            // empty item.
                            foreach (string oneValue in subField.Value.Split('\n'))
                                TypePicker.Items.Add(oneValue);
                            subFieldStack.Children.Add(TypePicker); subFieldStack.Children.Add(TextLabel); break;
                    }
                }

                MainContainerStack.Children.Add(FieldStack);
            }
            else // OneField
            {
                // A field without children uses one horizontal row: the name label first, then the
                // type-specific control, and in some cases the value label too.
                FieldStack.Orientation = StackOrientation.Horizontal;
                MainContainerStack.Children.Add(FieldStack);

                int FieldType = int.Parse(Field.Attribute("Type").Value);
                Label OneFieldName = new Label { Text = Field.Attribute("Name").Value, HorizontalOptions = LayoutOptions.Start, Style = (Style)Application.Current.Resources["LabelInfo"] };
                CustomNumericEntry ValueEntry = new CustomNumericEntry() { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = IsInputOnly, BindingContext = FieldType};
                var OneFieldLabelValue = new Label
                {
                    IsVisible = !IsInputOnly,
                    Text = (VisitId == 0 || storedField == null || storedField.Value.IsStringEmpty()) ? NotSpecified : storedField.Value
                };
                OneFieldLabelValue.SetDynamicResource(VisualElement.StyleProperty, "InfoLabelsHidden");
                OneFieldLabelValue.PropertyChanged += LabelInfo_PropertyChanged;
                SetLabelColor(OneFieldLabelValue);
                FieldStack.Children.Add(OneFieldName);

                switch (FieldType)
                {
                    case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Integer:
                    case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Decimal:
                        FieldStack.Children.Add(ValueEntry);
                        FieldStack.Children.Add(OneFieldLabelValue);
                        OneFieldLabelValue.Margin = new Thickness(0, 10, 0, 10);
                        // For single numeric fields the error label sits below the row in the
                        // outer stack instead of at the end of the row.
                        MainContainerStack.Children.Add(new Label { Text = "Incorrect value.", Style = (Style)Application.Current.Resources["ErrorLabel"] });
                        break;
                    case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.String:
                        // For strings the value label is placed under the row in the outer stack,
                        // while the numeric and list cases keep it inside the row.
                        ValueEntry.Keyboard = Keyboard.Text; FieldStack.Children.Add(ValueEntry); MainContainerStack.Children.Add(OneFieldLabelValue); break;
                    case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.Text:
                        // Free text gets a 100-unit-high Editor; the value label again goes below
                        // the row.
                        FieldStack.Children.Add(new Editor() { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 100, IsVisible = IsInputOnly, BindingContext = FieldType });
                        MainContainerStack.Children.Add(OneFieldLabelValue); break;
                    case (int)E_ClinicCommonFiles.Invariables.CustomFieldsDataType.TListOfValuesOfOneType:
                        Picker TypePicker = new Picker { IsVisible = IsInputOnly, BindingContext = FieldType };
                        TypePicker.SetDynamicResource(VisualElement.StyleProperty, "PickersShown");
                        // The list choices come from the field element's text split on newlines,
                        // just as for group sub-fields.
                        foreach (string oneValue in Field.Value.Split('\n'))
                            TypePicker.Items.Add(oneValue);

                        FieldStack.Children.Add(TypePicker);
                        FieldStack.Children.Add(OneFieldLabelValue);
                        OneFieldLabelValue.Margin = new Thickness(0, 10, 0, 10);
                        break;
                }
            }

            parentFrame.Content = MainContainerStack;
            CustomFieldsStack.Children.Add(parentFrame);

            // Only the first toolbar item whose text equals the field name is prefixed with a
            // check mark and two spaces, e.g. "Weight" becomes "✓  Weight"; an item already
            // carrying the check does not match.
            foreach (var toolBarItem in ToolbarItems)
            {
                if (toolBarItem.Text == Field.Attribute("Name").Value)
                {
                    toolBarItem.Text = "✓  " + Field.Attribute("Name").Value;
                    return;
                }
            }
        }

        private bool CheckIfFieldExists(string FieldName)
        {
            for (int i = 0; i < CustomFieldsStack.Children.Count; i++)
            {
                // Every child of CustomFieldsStack must have a non-null BindingContext, because
                // ToString is called on it.
                if (CustomFieldsStack.Children[i].BindingContext.ToString() == FieldName)
                    return true;
            }

            return false;
        }

        private int CheckIfFieldExistsAndGetIndex(string FieldName)
        {
            // Same scan as CheckIfFieldExists but returns the position of the first match, or -1
            // when no frame carries that key.
            for (int i = 0; i < CustomFieldsStack.Children.Count; i++)
            {
                if (CustomFieldsStack.Children[i].BindingContext.ToString() == FieldName)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Toolbar handler that toggles a field: the item's BindingContext must be the field's
        /// XElement, and the frame is removed if present, otherwise built.
        /// </summary>
        private void ShowHideCustomFieldItem(object sender, EventArgs e)
        {
            XElement Field = ((ToolbarItem)sender).BindingContext as XElement;

            // Removal returns true only when a toolbar item matched as well; if the frame was
            // removed but no item text matched, the field is added again below.
            if (RemoveOneCustomFieldIfExists(Field)) return;

            using (var Context = new DoctorDatabaseContext())
            {
                XElement CustomFields = XElement.Parse(Context.DatabaseInforamtion.First().CutomFields);

                AddOneCustomFieldInMainTable(Field);
            }
        }

        private bool RemoveOneCustomFieldIfExists(XElement Field)
        {

            // The key is rebuilt the same way AddOneCustomFieldInMainTable sets it, so both sides
            // must keep the "Frame" suffix in step.
            int fieldIndex = CheckIfFieldExistsAndGetIndex(Field.Name.LocalName + "Frame");

            if (fieldIndex != -1)
            {
                CustomFieldsStack.Children.Remove(CustomFieldsStack.Children[fieldIndex]);

                // The check mark is removed and the remaining text trimmed, so "✓  Weight" becomes
                // "  Weight" and then "Weight", which is compared with the Name attribute.
                foreach (var toolBarItem in ToolbarItems)
                    if (toolBarItem.Text.Replace("✓", "").Trim() == Field.Attribute("Name").Value)
                    {
                        toolBarItem.Text = toolBarItem.Text.Replace("✓", "").Trim();
                        return true;
                    }
            }

            return false;
        }
        #endregion

        #region Delete one visit
        private async void VisitDeleteBtn_Click(object sender, EventArgs e)
        {
            bool Answer = await DisplayAlert("Confirm Delete !", "Are you sure you want to delete the information of this visit ?", "Yes", "No");

            if (Answer)
            {
                using (var Context = new DoctorDatabaseContext())
                {

                    // Attachment rows are loaded before the visit row is deleted, because their
                    // file names are needed to find the files on disk.
                    var attachments = Context.Visitors.Where(x => x.Id == this.VisitId).Select(x => x.VisitsAttachments).First();
                    foreach (var oneFile in attachments)
                    {
                        // Files are stored under the saving path in a folder named after the
                        // patient id, e.g. savingPath/42/scan.jpg for patient 42; files already
                        // missing are skipped.
                        var FileToDelete = Path.Combine(Context.GetSavingPath(), PatientId.ToString(), oneFile.FileName);
                        if (File.Exists(FileToDelete)) File.Delete(FileToDelete);
                    }


                    // The row is removed with a direct SQL statement, so the context tracks no
                    // change and needs no SaveChanges call.
                    Context.Database.ExecuteSqlCommand("delete from Visitors where id =" + VisitId.ToString());

                }

                // With no other visit left in the picker there is nothing to switch to, so the
                // page is closed.
                if (VisitsCB.Items.Count == 0 || VisitsCB.Items.Count == 1)
                {
                    await Navigation.PopAsync();
                    return;
                }

                // AllVisitsIds and the picker items are parallel lists; the id is removed first
                // while SelectedIndex still points at the deleted visit.
                AllVisitsIds.RemoveAt(VisitsCB.SelectedIndex);
                VisitsCB.Items.RemoveAt(VisitsCB.SelectedIndex);
                string SelectedVisit = VisitsCB.SelectedItem.ToString();

                // Clearing the selection and then setting it back to the item read from the picker
                // makes the selection change again, so its handlers run for the remaining visit.
                VisitsCB.SelectedIndex = -1;
                VisitsCB.SelectedItem = SelectedVisit;
            }
        }
        #endregion

        /// <summary>
        /// Starts inline editing of one Visitors column: the tapped frame's BindingContext is the
        /// column name, and its stack must hold the input view at position 1 and the display label
        /// at position 2.
        /// </summary>
        private void TextField_Clicked(object sender, EventArgs e)
        {
            string PropertyName = (sender as Frame).BindingContext.ToString();
            StackLayout ParentView = ((sender as Frame).Content as StackLayout);
            InputView TB = ParentView.Children[1] as InputView;

            Label LK = ParentView.Children[2] as Label;
            // A visible input means editing is already open, so returning here keeps a second
            // Save/Cancel row from being added.
            if (TB.IsVisible) return;
            // The label text pre-fills the input unless it shows the NotSpecified placeholder,
            // which would otherwise be saved as a real value.
            TB.Text = LK.Text != NotSpecified ? LK.Text : null; 
            CommonTasks.ShowHideListOfControls(new List<View> { TB }, new List<View> { LK });

            StackLayout ChoiceBtns = CommonTasks.ContainerStackLayout();
            Button OkBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            
            ChoiceBtns.Children.Add(OkBtn);
            ChoiceBtns.Children.Add(CancelBtn);

            ParentView.Children.Add(ChoiceBtns);

            TB.Focus();

            // Each click creates new buttons, so these handlers never pile up; Cancel only
            // restores the views and leaves the label and database untouched.
            CancelBtn.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) => { ParentView.Children.Remove(ChoiceBtns); CommonTasks.ShowHideListOfControls(new List<View> { LK }, new List<View> { TB }); };
            OkBtn.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
                {
                    ParentView.Children.Remove(ChoiceBtns);
                    LK.Text = TB.Text.IsStringEmpty() ? NotSpecified : TB.Text;

                    using (var Context = new DoctorDatabaseContext())
                    {
                        // An empty input stores NULL in the column; any other text is passed as
                        // the {0} parameter of the update.
                        if (TB.Text.IsStringEmpty())
                            Context.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "=null where Id=" + VisitId.ToString());
                        else
                            Context.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "={0} where Id=" + VisitId.ToString(), TB.Text);
                    }

                    CommonTasks.ShowHideListOfControls(new List<View> { LK }, new List<View> { TB });
                };
        }

        /// <summary>
        /// Same edit-and-save flow as TextField_Clicked, but it works on the fixed CCTB input and
        /// CCLK label; the frame's stack is used only to host the Save/Cancel row.
        /// </summary>
        private void CC_Clicked(object sender, EventArgs e)
        {
            string PropertyName = (sender as Frame).BindingContext.ToString();

            StackLayout ParentView = ((sender as Frame).Content as StackLayout);

            // As in TextField_Clicked, a visible CCTB means an edit is already open and no further
            // buttons are added.
            if (CCTB.IsVisible) return;
            CCTB.Text = CCLK.Text != NotSpecified ? CCLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { CCTB }, new List<View> { CCLK });

            StackLayout ChoiceBtns = CommonTasks.ContainerStackLayout();
            Button OkBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();

            ChoiceBtns.Children.Add(OkBtn);
            ChoiceBtns.Children.Add(CancelBtn);

            ParentView.Children.Add(ChoiceBtns);

            CCTB.Focus();

            CancelBtn.Clicked += (object senderCancelBtn, EventArgs eCancelBtn) => { ParentView.Children.Remove(ChoiceBtns); CommonTasks.ShowHideListOfControls(new List<View> { CCLK }, new List<View> { CCTB }); };
            OkBtn.Clicked += (object senderSaveBtn, EventArgs eSaveBtn) =>
            {
                ParentView.Children.Remove(ChoiceBtns);
                // The label is updated before the database write, so it already shows the new
                // text, or NotSpecified for an empty input, while the update runs.
                CCLK.Text = CCTB.Text.IsStringEmpty() ? NotSpecified : CCTB.Text;

                using (var Context = new DoctorDatabaseContext())
                {
                    // Empty input clears the column to NULL; otherwise the text is sent as the {0}
                    // parameter of the update for this visit.
                    if (CCTB.Text.IsStringEmpty())
                        Context.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "=null where Id=" + VisitId.ToString());
                    else
                        Context.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "={0} where Id=" + VisitId.ToString(), CCTB.Text);
                }


                CommonTasks.ShowHideListOfControls(new List<View> { CCLK }, new List<View> { CCTB });
            };
        }

        private void CCTB_TextChanged(object sender, EventArgs e)
        {
        }

        private async void AddCCBtn_Click(object sender, EventArgs e)
        {
        }
    }
}
