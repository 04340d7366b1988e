/*
 * Saves one grouped custom-field section of the current visit. It reads the visitor's custom-field
 * XML, copies each editor's value into a child element named after the section, and writes the XML
 * back with a SQL update. LKs, TBs and the layout rows under the frame are indexed in parallel, so
 * entry i of each must describe the same sub-field. Numeric entries are checked as they are read,
 * and a failure shows that row's warning and returns before anything is written. On success the
 * page leaves edit mode by removing the button row, showing the labels and hiding the editors.
 */
using DrareTor.Database;
using DrareTor.Services;
using E_ClinicCommonFiles.Invariables;

using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VisitsPage : ContentPage {
        void Save(Frame frame, List<Label> LKs, List<View> TBs, StackLayout buttonsRow) {
            using (DoctorDatabaseContext DC = new DoctorDatabaseContext()) {
                // First throws if no visitor row has VisitId; an empty column starts from an empty
                // root element instead.
                string VisitorFields = DC.Visitors.Where(x => x.Id == VisitId).First().CutomFields;
                if (string.IsNullOrEmpty(VisitorFields)) {
                    VisitorFields = "<C></C>";
                }
                XElement visitFieldsXml = XElement.Parse(VisitorFields);
                XElement Format = XElement.Parse(DC.DatabaseInforamtion.First().CutomFields);
                // Drops the last five characters of the frame's binding context, so a 12-character
                // context keeps its first 7 as the section element name.
                string fieldName = frame.BindingContext.ToString().Remove(frame.BindingContext.ToString().Length - 5);
                // Element(fieldName) below always returns the first child with this name, so edits
                // go to that section.
                visitFieldsXml.Add(new XElement(fieldName));
                for (int i = 0; i < TBs.Count; i++) {
                    string value = string.Empty;
                    string name = LKs[i].BindingContext.ToString();
                    // The editor's binding context holds the data type as a number, which decides
                    // both the control type to cast to and the check applied.
                    switch (int.Parse(TBs[i].BindingContext.ToString())) {
                        case (int)CustomFieldsDataType.Integer:
                        case (int)CustomFieldsDataType.Decimal:
                        case (int)CustomFieldsDataType.String: {
                                value = (TBs[i] as Entry).Text;
                                LKs[i].Text = (TBs[i] as Entry).Text.IsStringEmpty() ? NotSpecified : (TBs[i] as Entry).Text;
                                if (int.Parse(TBs[i].BindingContext.ToString()) == (int)CustomFieldsDataType.String)
                                    break;

                                // The warning label is the fourth child of row i in the frame's
                                // second nested stack, so the layout must keep this exact shape.
                                Label Warning = (((frame.Children[0] as StackLayout).Children[1] as StackLayout).Children[i] as StackLayout
                                    ).Children[3] as Label;
                                Warning.IsVisible = false;
                                if (!value.IsStringEmpty()) {
                                    switch (int.Parse(TBs[i].BindingContext.ToString())) {
                                        case (int)CustomFieldsDataType.Integer: {
                                                if (!int.TryParse(value, out _)) {
                                                    Warning.IsVisible = true;
                                                    // Returning here skips the database update and keeps
                                                    // edit mode, though labels of earlier rows already
                                                    // show their new text.
                                                    return;
                                                }
                                                break;
                                            }
                                        case (int)CustomFieldsDataType.Decimal: {
                                                if (!double.TryParse(value, out _)) {
                                                    Warning.IsVisible = true;
                                                    return;
                                                }
                                                break;
                                            }

                                    }
                                }
                                break;
                            }
                        case (int)CustomFieldsDataType.Text: {
                                // Nothing selected leaves the sub-field unset.
                                value = ((TBs[i] as Picker).SelectedItem)?.ToString();
                                LKs[i].Text = value ?? NotSpecified;
                                break;
                            }
                    }
                    // An emptied field removes its element instead of storing an empty value;
                    // otherwise the element is updated or created.
                    if (value.IsStringEmpty())
                    {
                        if (visitFieldsXml.Element(fieldName).Element(name) != null)
                        {
                            visitFieldsXml.Element(fieldName).Element(name).Remove();
                        }
                    }
                    else
                    {
                        if (visitFieldsXml.Element(fieldName).Element(name) != null)
                        {
                            visitFieldsXml.Element(fieldName).Element(name).SetValue(value);
                        }
                        else
                        {
                            visitFieldsXml.Element(fieldName).Add(new XElement(name, value));
                        }
                    }
                }
                // EF Core sends {0} and {1} as parameters, and the whole serialized XML replaces
                // the column's value.
                DC.Database.ExecuteSqlCommand("UPDATE Visitors set CutomFields = {0} where Id = {1}", visitFieldsXml.ToString(), VisitId);
                (frame.Children[0] as StackLayout).Children.Remove(buttonsRow);
                LKs.ForEach(x => x.IsVisible = true);
                TBs.ForEach(x => x.IsVisible = false);
            }
        }
    }
}
