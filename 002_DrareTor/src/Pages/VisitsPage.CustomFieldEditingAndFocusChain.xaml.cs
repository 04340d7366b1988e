/*
 * Lets a visit's custom fields be edited in place and moves keyboard focus through a chain of
 * inputs. Tapping a field's frame hides its display label, shows the input behind it and adds a
 * Save/Cancel row. On Save a single field's text is copied back into the label and written into
 * that field's element in the visit's custom-field XML, looked up by the page's VisitId; a group
 * of fields is handed to Save. GetNextLocation finds the first free cell in the three-column image
 * grid, and the Completed handlers pass focus from one visible input to the next.
 */
using E_ClinicCommonFiles;
using E_ClinicCommonFiles.Invariables;
using DrareTor.CustomControls;
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        //**********Methods
        private void CustomFields_Clicked(object sender, EventArgs e)
        {
            // The frame's ClassId holds the number of sub-fields: zero means one field, any other
            // number a group of that many rows. A ClassId that is not a number makes int.Parse
            // throw.
            Frame frame = sender as Frame;
            int subFieldCount = int.Parse(frame.ClassId);
            //***************************
            if (subFieldCount == 0)
            {
                //***************************
                Entry entry = new Entry();
                Editor editor = new Editor();
                Picker picker = new Picker();
                Label LK = new Label();
                // Single-field layout: the input sits at index 1 of the first row inside the
                // frame's stack, and its BindingContext holds the CustomFieldsDataType number as
                // text.
                View TB = ((frame.Children[0] as StackLayout).Children[0] as StackLayout).Children[1];
                int FieldType = int.Parse(TB.BindingContext.ToString());
                // A visible input means an edit is already open; returning here stops a second
                // button row from being added.
                if (TB.IsVisible)
                {
                    return;
                }
                //***************************
                switch (FieldType)
                {
                    case (int)CustomFieldsDataType.Integer:
                    case (int)CustomFieldsDataType.Decimal:
                        // Numeric fields show their value in the row's third child, while String
                        // and Text fields use the stack's second child. The list type uses the
                        // same position as the numeric types.
                        LK = (((frame.Children[0] as StackLayout).Children[0] as StackLayout).Children[2]) as Label;
                        entry = TB as Entry;
                        // The NotSpecified placeholder becomes an empty input, so the user does
                        // not start by editing the placeholder text.
                        entry.Text = LK.Text == NotSpecified ? "" : LK.Text;
                        break;
                    case (int)CustomFieldsDataType.String:
                        LK = ((frame.Children[0] as StackLayout).Children[1] as Label);
                        entry = TB as Entry;
                        entry.Text = LK.Text == NotSpecified ? "" : LK.Text;
                        break;
                    case (int)CustomFieldsDataType.Text:
                        LK = ((frame.Children[0] as StackLayout).Children[1] as Label);
                        editor = TB as Editor;
                        editor.Text = LK.Text == NotSpecified ? "" : LK.Text;
                        break;
                    case (int)CustomFieldsDataType.TListOfValuesOfOneType:
                        LK = ((frame.Children[0] as StackLayout).Children[0] as StackLayout).Children[2] as Label;
                        picker = TB as Picker;
                        // The label text is offered as the picker's selection as it stands; unlike
                        // the other types, NotSpecified is not mapped to empty here.
                        picker.SelectedItem = LK.Text;
                        break;
                }
                //***************************
                StackLayout buttonsRow = CommonTasks.ContainerStackLayout();
                Button saveButton = CommonTasks.SaveButtonView();
                Button cancelButton = CommonTasks.CancelButtonView();
                // A fresh button row is added on every open and removed again when the edit ends.
                buttonsRow.Children.Add(saveButton);
                buttonsRow.Children.Add(cancelButton);
                //***************************
                (frame.Children[0] as StackLayout).Children.Add(buttonsRow);
                //***************************
                TB.IsVisible = true;
                LK.IsVisible = false;
                // Focus is asked for once the input is shown.
                TB.Focus();
                // Cancel removes the row and restores visibility; the label keeps its old text
                // because nothing is copied back.
                cancelButton.Clicked += (s1, s2) =>
                {
                    buttonsRow.IsVisible = false;
                    (frame.Children[0] as StackLayout).Children.Remove(buttonsRow);
                    LK.IsVisible = true;
                    TB.IsVisible = false;
                    ZalritoTools.RefreshPage(this);
                };
                // Save first copies the input into the label, so the database write below works
                // from the label text rather than from the input.
                saveButton.Clicked += (s1, s2) =>
                {
                    switch (FieldType)
                    {
                        case (int)CustomFieldsDataType.Integer:
                        case (int)CustomFieldsDataType.Decimal:
                            // Integer, Decimal and String all read the same Entry, and its text is
                            // copied exactly as typed.
                            LK.Text = entry.Text;
                            break;
                        case (int)CustomFieldsDataType.String:
                            LK.Text = entry.Text;
                            break;
                        case (int)CustomFieldsDataType.Text:
                            LK.Text = editor.Text;
                            break;
                        case (int)CustomFieldsDataType.TListOfValuesOfOneType:
                            // Nothing selected leaves the field unset.
                            LK.Text = picker.SelectedItem?.ToString() ?? NotSpecified;
                            break;
                    }
                    // The value is the text of the field's own element in the visit's custom
                    // fields; an emptied field loses its element.
                    using (DoctorDatabaseContext DC = new DoctorDatabaseContext())
                    {
                        // First throws if no visitor row has this VisitId. An empty or null column
                        // starts from a bare root element instead.
                        string VisitorFields = DC.Visitors.Where(x => x.Id == VisitId).First().CutomFields;
                        XElement visitFieldsXml = XElement.Parse(string.IsNullOrEmpty(VisitorFields) ? "<C></C>" : VisitorFields);
                        // The element name is the frame's BindingContext with its last five
                        // characters cut off, so a 12-character string gives its first 7. A string
                        // shorter than five characters makes Remove throw.
                        string fieldName = frame.BindingContext.ToString().Remove(frame.BindingContext.ToString().Length - 5);
                        // The first element with this name is removed before the new value is
                        // added, so repeated saves replace the value instead of appending a copy.
                        visitFieldsXml.Element(fieldName)?.Remove();
                        if (!LK.Text.IsStringEmpty() && LK.Text != NotSpecified)
                            visitFieldsXml.Add(new XElement(fieldName, LK.Text));
                        // The XML and the id go in as the {0} and {1} placeholders, which EF Core
                        // sends as SQL parameters rather than splicing them into the text.
                        DC.Database.ExecuteSqlCommand("UPDATE Visitors set CutomFields = {0} where Id = {1}", visitFieldsXml.ToString(), VisitId);
                    }
                    // After the write, the teardown matches Cancel: the row leaves the frame, the
                    // label shows again and the input hides.
                    buttonsRow.IsVisible = false;
                    (frame.Children[0] as StackLayout).Children.Remove(buttonsRow);
                    LK.IsVisible = true;
                    TB.IsVisible = false;
                    ZalritoTools.RefreshPage(this);
                };
            }
            else
            {
                //***************************
                List<Label> LKs = new List<Label>();
                List<View> TBs = new List<View>();
                for (int i = 0; i < subFieldCount; i++)
                {
                    // Grouped layout: child 1 of the frame's stack holds one row per field, each
                    // with the input at index 1 and the label at index 2; subFieldCount must not exceed
                    // the row count.
                    Label LK = (((frame.Children[0] as StackLayout).Children[1] as StackLayout).Children[i] as StackLayout).Children[2] as Label;
                    View TB = (((frame.Children[0] as StackLayout).Children[1] as StackLayout).Children[i] as StackLayout).Children[1];
                    LKs.Add(LK);
                    TBs.Add(TB);
                    // Each row's input carries its own type number, so one group can mix field
                    // types.
                    int FieldType = int.Parse(TB.BindingContext.ToString());
                    //***************************
                    if (TB.IsVisible)
                    {
                        // An already visible input ends this attempt before any button row is
                        // added. The lists are local, so the rows gathered so far are left as they
                        // are.
                        return;
                    }
                    switch (FieldType)
                    {
                        case (int)CustomFieldsDataType.Integer:
                        case (int)CustomFieldsDataType.Decimal:
                        case (int)CustomFieldsDataType.String:
                            (TB as Entry).Text = LK.Text == NotSpecified ? "" : LK.Text;
                            break;
                        // In the grouped case type 3 is handled as a picker, and Save reads
                        // pickers under type 3 too.
                        case (int)CustomFieldsDataType.Text:
                            (TB as Picker).SelectedItem = LK.Text == NotSpecified ? "" : LK.Text;
                            break;
                    }
                }
                //***************************
                StackLayout buttonsRow = CommonTasks.ContainerStackLayout();
                Button saveButton = CommonTasks.SaveButtonView();
                Button cancelButton = CommonTasks.CancelButtonView();
                buttonsRow.Children.Add(saveButton);
                buttonsRow.Children.Add(cancelButton);
                //***************************
                (frame.Children[0] as StackLayout).Children.Add(buttonsRow);
                //***************************
                LKs.ForEach(x => x.IsVisible = false);
                TBs.ForEach(x => x.IsVisible = true);
                //***************************
                cancelButton.Clicked += (s1, s2) =>
                {
                    buttonsRow.IsVisible = false;
                    (frame.Children[0] as StackLayout).Children.Remove(buttonsRow);
                    LKs.ForEach(x => x.IsVisible = true);
                    TBs.ForEach(x => x.IsVisible = false);
                    ZalritoTools.RefreshPage(this);
                };
                // Save (VisitsPage.GroupedCustomFieldSave) writes the group to the visit and removes this button row.
                saveButton.Clicked += (s1, s2) =>
                {
                    Save(frame, LKs, TBs, buttonsRow);
                    // The refresh runs after Save, so it sees the group with its button row
                    // already removed.
                    ZalritoTools.RefreshPage(this);
                };
            }
        }
        /// <summary>
        /// Scans the image grid row by row from row 0, checking columns 0, 1 and 2 in that order,
        /// and returns the first cell with no child. With row 0 full and only (1,0) taken, it
        /// returns row 1, column 1. A gap early in the grid is filled before any later cell, and
        /// the loop ends because the grid has a finite number of children.
        /// </summary>
        private ImageLocation GetNextLocation()
        {
            int Row = 0, Column = 0;
            while (true)
            {
                var Itm00 = ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 0).FirstOrDefault();
                if (Itm00 == null)
                {
                    Column = 0;
                    break;
                }
                var Itm01 = ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 1).FirstOrDefault();
                if (Itm01 == null)
                {
                    Column = 1;
                    break;
                }
                var Itm02 = ImgsGrid2.Children.Where(x => Grid.GetRow(x) == Row && Grid.GetColumn(x) == 2).FirstOrDefault();
                if (Itm02 == null)
                {
                    Column = 2;
                    break;
                }
                // All three columns of this row are taken, so the next row is tried.
                Row++;
            }
            return new ImageLocation() { Row = Row, Column = Column };
        }
        //***************
        private void SYSTB_Completed(object sender, EventArgs e)
        {
            // Finishing the first input always moves focus to the second, with no visibility
            // check.
            DIATB.Focus();
        }

        private void DIATB_Completed(object sender, EventArgs e)
        {
            // From here on, each step moves focus only when the next frame is shown. A hidden
            // frame stops the chain, and focus is not passed any further.
            if (PulseRateFrame.IsVisible)
            {
                PulseRateTB.Focus();
            }
        }

        private void PulseRateTB_Completed(object sender, EventArgs e)
        {
            if (TemperatureFrame.IsVisible)
            {
                TemperatureTB.Focus();
            }
        }

        private void TemperatureTB_Completed(object sender, EventArgs e)
        {
            if (RespiratoryRateFrame.IsVisible)
            {
                RespiratoryRateTB.Focus();
            }
        }

        private void RespiratoryRateTB_Completed(object sender, EventArgs e)
        {
            // This is the only step with a fallback: if the hydration frame is hidden, focus skips
            // to the Spo2 input instead.
            if (HydrationFrame.IsVisible)
            {
                HydrationCB.Focus();
            }
            else if (Spo2Frame.IsVisible)
            {
                Spo2TB.Focus();
            }
        }

        private void Spo2TB_Completed(object sender, EventArgs e)
        {
            if (WeightFrame.IsVisible)
            {
                WeightTB.Focus();
            }
        }

        private void WeightTB_Completed(object sender, EventArgs e)
        {
            if (HeightFrame.IsVisible)
            {
                HeightTB.Focus();
            }
        }

        private void HeightTB_Completed(object sender, EventArgs e)
        {
            if (BMIFrame.IsVisible)
            {
                BMITB.Focus();
            }
        }

        private void BMITB_Completed(object sender, EventArgs e)
        {
            // The last step of the chain goes to RequiredCheckTB without checking whether it is
            // visible.
            RequiredCheckTB.Focus();
        }

        private void DiagnosisTB_Completed(object sender, EventArgs e)
        {
            // Diagnosis and treatment form a separate two-step chain that does not join the
            // measurement inputs.
            TreatmentTB.Focus();
        }
    }
}
