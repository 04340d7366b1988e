/*
 * Lets the user add or edit one custom field, stored as a child element of an XML document held in
 * the CutomFields column of the first DatabaseInforamtion row. Each field element is tagged with
 * the field name minus spaces, keeps the typed name in a Name attribute and has an empty Shown
 * attribute when the checkbox is ticked. It holds either a Type attribute (single field) or one
 * child element per sub-field, each with its own Name and Type. The edit constructor fills the
 * controls from that XML and marks the save button's BindingContext with "Edit".
 * SaveCustomField_Click then routes to the single or multi save, and each save validates the
 * input, rewrites the whole XML string and stores it.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddCustomFields : ContentPage
    {
        //if add new custom field
        public AddCustomFields()
        {
            // This constructor is the add path: it does not set the "Edit" marker on
            // SaveCustomFields, so both save methods append a new field.
            InitializeComponent();
            ApplicationSettings.MainPage.IsPresented = false;
        }

        //if edit custom field Settings 
        public AddCustomFields(string FieldName)
        {
            // This constructor is the edit path. FieldName must be the element tag, the name with
            // spaces removed, because every lookup below uses element.Element(FieldName) directly.
            InitializeComponent();
            Title = "Edit Custom Field";
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                XElement element = XElement.Parse(db.DatabaseInforamtion.First().CutomFields);
               
                CustomFieldNameTB.Text = element.Element(FieldName).Attribute("Name").Value;

                // NoResultsCB index n means n+1 sub-fields, and index 0 means a single field.
                // Three child elements give index 2 and none give index 0. Resetting to -1 first
                // makes the next assignment a real change, so a SelectedIndexChanged notification
                // fires even if the index already held that value.
                NoResultsCB.SelectedIndex = -1;
                NoResultsCB.SelectedIndex = element.Element(FieldName).Elements().Count() == 0 ? 0 : element.Element(FieldName).Elements().Count() -1;
               
                // Only the presence of the Shown attribute matters; its value is always written
                // empty.
                AlwaysShownCheckBox.IsChecked = element.Element(FieldName).Attribute("Shown") != null;

                // The name and the sub-field count are locked because the save methods find the
                // old element by the tag built from the name box and rebuild exactly that many
                // rows.
                CustomFieldNameTB.IsEnabled = NoResultsCB.IsEnabled = false;
               
                // Both save methods read this string to choose between replacing an existing
                // element and adding a new one.
                SaveCustomFields.BindingContext = "Edit";
                CancelBtn.IsVisible = true;

                if (element.Element(FieldName).Elements().Count() == 0)
                {
                    // A single field keeps its result type as an integer in the Type attribute,
                    // and that integer is used directly as the picker index.
                    ResultTypeCB.SelectedIndex = int.Parse(element.Element(FieldName).Attribute("Type").Value);
                    ResultTypeFrame.IsVisible = true;

                    if (ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker)
                    {
                        // Menu items are stored as the element's text with "\n" between items.
                        // They are converted to the platform newline for the editor.
                        MenuItemsTB.Text = element.Element(FieldName).Value.Replace("\n", Environment.NewLine);
                        MenuItemsFrame.IsVisible = true;
                    }
                }

                else
                {
                    // Loads one row of MultiCustomFieldStack per sub-element, in document order.
                    // Row i matches the i-th child element.
                    for (int i = 0; i < NoResultsCB.SelectedIndex + 1; i++)
                    {
                        // Each row is a Frame whose StackLayout holds, at Children[1], a
                        // StackLayout with the name Entry at [0] and the type Picker at [1]. The
                        // menu Editor sits at Children[1] of the StackLayout at Children[2]. The
                        // save method walks the same path.
                        Entry SubFieldNameEntry = ((((MultiCustomFieldStack.Children[i] as Frame).Content as StackLayout).Children[1] as StackLayout)).Children[0] as Entry;

                        SubFieldNameEntry.Text = element.Element(FieldName).Elements().ToList()[i].Attribute("Name").Value;
                        SubFieldNameEntry.IsEnabled = false;

                        int SubFieldType = int.Parse(element.Element(FieldName).Elements().ToList()[i].Attribute("Type").Value);
                        (((((MultiCustomFieldStack.Children[i] as Frame).Children[0] as StackLayout).Children[1] as StackLayout)).Children[1] as Picker).SelectedIndex = SubFieldType;

                        // Only sub-fields of type 3 carry menu text, so only they fill the row's
                        // Editor.
                        if (SubFieldType == 3)
                        {
                            ((((((MultiCustomFieldStack.Children[i] as Frame).Children[0] as StackLayout).Children[2] as StackLayout)).Children[1] as Editor)).Text = element.Element(FieldName).Elements().ToList()[i].Value.Replace("\n", Environment.NewLine);
                        }

                    }
                }
            }
        }

        private async void CancelBtn_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Keeps the visible frames in step with the sub-field count. Index 0 shows the
        /// single-field type picker, index above 0 shows the sub-field rows, and -1 shows neither.
        /// </summary>
        private void NoResultsCB_SelectedIndexChanged(object sender, EventArgs e)
        {         
            ResultTypeFrame.IsVisible = NoResultsCB.SelectedIndex == 0;

            if (MenuItemsFrame.IsVisible)
            {
                // When the count leaves 0, the menu frame is hidden even if a menu type is still
                // chosen, because menus for sub-fields live in their own rows.
                MenuItemsFrame.IsVisible = ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker && NoResultsCB.SelectedIndex == 0;
            }

            if (!ResultTypeFrame.IsVisible)
            {
                // Assumes MultiCustomFieldStack holds at least 10 rows; only the rows up to the
                // selected index are shown.
                for(int row = 0; row < 10; row++)
                {
                    // Index 2 shows rows 0 to 2, which are three sub-fields. Index -1 hides all
                    // ten rows.
                    MultiCustomFieldStack.Children[row].IsVisible = row <= NoResultsCB.SelectedIndex;
                }
                
            }

            MultiCustomFieldFrame.IsVisible = NoResultsCB.SelectedIndex > 0;      
        }

        private void ResultTypeCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            MenuItemsFrame.IsVisible = ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker;
        }

        private void SubFieldType_Changed(object sender, EventArgs e)
        {
            // The picker's grandparent is the row's StackLayout, and its Children[2] is the
            // menu-items section, shown only for type 3.
            Picker picker = sender as Picker;
            (((((picker.Parent.Parent as StackLayout)).Children[2]))).IsVisible = picker.SelectedIndex == 3;
        }

        private async void SaveCustomField_Click(object sender, EventArgs e)
        {
            using(DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                string CustomFields = db.DatabaseInforamtion.First().CutomFields;

                // The cap of 7 fields applies only when adding, so an edit of an existing field is
                // allowed even at the limit. The count is taken from the stored XML's top-level
                // elements.
                if (SaveCustomFields.BindingContext?.ToString() != "Edit" && !string.IsNullOrEmpty(CustomFields) && !string.IsNullOrWhiteSpace(CustomFields) && XElement.Parse(CustomFields).Elements().Count() >= 7)
                {
                    await DisplayAlert("Error !", "You can't add more than 7 custom fields", "Ok");
                    return;
                }
            }

            // Index -1 also goes to the single save, which then shows NoResultsError for the
            // missing count.
            if (NoResultsCB.SelectedIndex == -1 || NoResultsCB.SelectedIndex == 0)
            {
                 SaveOneCustomField();
            }

            else
            {
               SaveMultiCustomField();
            }          
        }

        private async void SaveMultiCustomField()
        {
            // The "Edit" marker is read once here, because the form reset near the end does not
            // clear it.
            bool Edit = SaveCustomFields.BindingContext != null && SaveCustomFields.BindingContext.ToString() == "Edit";

            FieldNameError.IsVisible = NoResultsError.IsVisible = false;

            if (StringServices.IsStringEmpty(CustomFieldNameTB.Text))
            {
                FieldNameError.IsVisible = true;
                return;
            }

            if (NoResultsCB.SelectedIndex == -1)
            {
                NoResultsError.IsVisible = true;
                return;
            }

            Regex regex = new Regex(@"^[a-zA-Z0-9 ]*$");

            if (!regex.IsMatch(CustomFieldNameTB.Text))
            {
                await DisplayAlert("Error", "Field name can't contain special characters like (!@#$%^&*(){}<>.[]). Use letters and numbers only.", "Ok");
                return;
            }

            // The name is trimmed before its first character is tested, so " 1abc" is rejected
            // like "1abc". The regex above allows only letters, digits and spaces, so the
            // space-free tag can be used as an XML element name.
            if (int.TryParse((CustomFieldNameTB.Text.Trim().Substring(0, 1)), out _))
            {
                await DisplayAlert("Error", "Field name cannot begin with a number. Please use letter at the begining of the field name. ", "Ok");

                return;
            }

            // The tag is the name without spaces, so "Blood Pressure" becomes <BloodPressure
            // Name="Blood Pressure">.
            XElement xElement = new XElement(CustomFieldNameTB.Text.Replace(" ", "").Trim(), new XAttribute("Name", CustomFieldNameTB.Text.Trim()));

            if (AlwaysShownCheckBox.IsChecked)
            {
                xElement.Add(new XAttribute("Shown", ""));
            }

            // Sub-fields are validated and added in row order. Any failure returns before the
            // database is touched, so a partly built element is never saved.
            for (int i = 0; i < NoResultsCB.SelectedIndex + 1; i++)
            {
                string SubFieldName = (((((MultiCustomFieldStack.Children[i] as Frame).Content as StackLayout).Children[1] as StackLayout)).Children[0] as Entry).Text;

                if (string.IsNullOrEmpty(SubFieldName) || string.IsNullOrWhiteSpace(SubFieldName))
                {
                    await DisplayAlert("Error", "Please write the name of sub-field " + (i + 1), "Ok");
                    return;
                }

                SubFieldName = SubFieldName.Trim();

                // The length is checked after trimming, so surrounding spaces do not count toward
                // the limit of 18.
                if (SubFieldName.Length > 18)
                {
                    await DisplayAlert("Error", "The sub-field name can't be more than 18 characters. Please edit sub-field name " + (i + 1) + " to be less than 18 characters", "Ok");
                    return;
                }
                               
                if (!regex.IsMatch(SubFieldName))
                {
                    await DisplayAlert("Error", "Sub-field name " + (i + 1) + " can't contain special characters like (!@#$%^&*(){}<>.[]). Use letters and numbers only.", "Ok");
                    return;
                }

                // Same rule as the field name: a leading digit would make an invalid XML tag.
                if(int.TryParse((SubFieldName.Substring(0, 1)), out _))
                {
                    await DisplayAlert("Error", "Sub-field name " + (i + 1) + " cannot begin with a number. Please use letter at the begining of the Sub-field name " + (i + 1) + ". ", "Ok");

                    return;
                }

                int SubFieldType = ((((((MultiCustomFieldStack.Children[i] as Frame).Children[0] as StackLayout).Children[1] as StackLayout)).Children[1] as Picker).SelectedIndex);

                if (SubFieldType == -1)
                {
                    await DisplayAlert("Error", "Please select the sub-field type " + (i + 1), "Ok");
                    return;
                }

                string SubFieldTag = SubFieldName.Replace(" ", "").Trim();

                // Duplicates are detected on the space-free tag, so "Left Eye" and "LeftEye"
                // collide even though their display names differ.
                if(xElement.Element(SubFieldTag) != null)
                {
                    await DisplayAlert("Error", "There is a duplication in the sub-field name. The sub-field name " + (i + 1) + " is already exists.", "Ok");
                    return;
                }

                // Each sub-field element stores its display name and its type index, the same
                // index restored into the row's picker on edit.
                xElement.Add(new XElement(SubFieldTag, new XAttribute("Name", SubFieldName.Trim()), new XAttribute("Type", SubFieldType)));

                if(SubFieldType == 3)
                {
                   string MenuData = ((((((MultiCustomFieldStack.Children[i] as Frame).Children[0] as StackLayout).Children[2] as StackLayout)).Children[1] as Editor)).Text;

                    if (StringServices.IsStringEmpty(MenuData))
                    {
                        await DisplayAlert("Error", "The menu items of sub-field " + (i + 1) + " is empty. Please write some items for the menu.", "Ok");
                        return;
                    }

                    // At least two lines are required once trimmed. For example, "Yes\nNo" splits into
                    // 2 items.
                    if(MenuData.Trim().Split('\n').Count() <= 1)
                    {
                        await DisplayAlert("Error", "The menu item of sub-field " + (i + 1) + " should contains at least two items. Write a string, press enter, and write another string in order to create a menu.", "Ok");
                        return;
                    }

                    // The menu text is stored trimmed, so leading and trailing blank lines are
                    // dropped.
                    MenuData = MenuData.Trim();

                    xElement.Element(SubFieldTag).SetValue(MenuData);
                }
            }

            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                string CustomFieldName = CustomFieldNameTB.Text.Replace(" ", "").Trim();

                var Database = db.DatabaseInforamtion.First();
               
                // The first field ever saved starts from an empty <C> root.
                if (string.IsNullOrEmpty(Database.CutomFields))
                {
                    Database.CutomFields = "<C></C>";
                }

                XElement Parent = XElement.Parse(Database.CutomFields);

                if (Edit)
                {
                    // On edit, the old element is located by the tag built from the locked name
                    // box and swapped for the newly built element, so sub-fields, types and Shown
                    // are all rewritten.
                    Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).ReplaceWith(xElement);
                }
                else
                {
                    // Each name ever added is kept in ReservedCustomFields, and a name found there
                    // is refused even if its field was later deleted.
                    if(db.ReservedCustomFields.Where(x => x.Name == CustomFieldName).Any())
                    {
                        await DisplayAlert("Error", "The word " + CustomFieldNameTB.Text + " can't be used as a field name because it is already used earlier. Even if you delete the field " +  CustomFieldNameTB.Text + " you still can't use it. Please select another word", "Ok");
                        return;
                    }

                    // The reservation is saved in its own SaveChanges before the XML is written.
                    db.ReservedCustomFields.Add(new ReservedCustomFields { Name = CustomFieldName });
                    db.SaveChanges();

                    Parent.Add(xElement);
                }
                
                Database.CutomFields = Parent.ToString();
                // Attaching and flagging only CutomFields as modified makes the second SaveChanges
                // write that one column.
                db.DatabaseInforamtion.Attach(Database);
                db.Entry(Database).Property(x => x.CutomFields).IsModified = true;
                db.SaveChanges();
            }
            
            // The form is cleared after saving. Setting the counts to -1 also hides the frames
            // through the selection-changed handler.
            CustomFieldNameTB.Text = "";
            ResultTypeCB.SelectedIndex = NoResultsCB.SelectedIndex = -1;
            AlwaysShownCheckBox.IsChecked = false;

            // After an edit the page closes. After an add it stays open for the next field.
            if (Edit)
            {
                await  DisplayAlert("Custom Field Edit", "Custom field edited successfully.", "Ok");
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert("Custom Field", "Custom field added successfully.", "Ok");
            }
        }

        private async void SaveOneCustomField()
        {
           bool Edit = (SaveCustomFields.BindingContext != null && (SaveCustomFields.BindingContext.ToString() == "Edit"));

            // Resets every error label so that only the first failing check below shows its
            // message.
            FieldNameError.IsVisible = ResultTypeError.IsVisible = NoResultsError.IsVisible = MenuItemsError.IsVisible =false;

            if (StringServices.IsStringEmpty(CustomFieldNameTB.Text))
            {
                FieldNameError.IsVisible = true;
                return;
            }

            // The menu text is checked before the count and type checks, so it only applies when
            // the picker type is already chosen.
            if (ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker)
            {
                if (StringServices.IsStringEmpty(MenuItemsTB.Text))
                {
                    MenuItemsError.Text = "Required.";
                    MenuItemsError.IsVisible = true;
                    return;
                }
                // The trimmed text is split on "\n". A single line, even a long one or one followed
                // by Enter, is rejected.
                if (MenuItemsTB.Text.Trim().Split('\n').Count() <= 1)
                {
                    MenuItemsError.Text = "The menu items should contains at least two items. Write a string, press enter, and write another string in order to create a menu.";
                    MenuItemsError.IsVisible = true;
                    return;
                }
            }

            if (NoResultsCB.SelectedIndex == -1)
            {
                NoResultsError.IsVisible = true;
                return;
            }

            // ResultTypeCB.SelectedIndex is written as the Type attribute below and read back as
            // the picker index in the edit constructor.
            if (ResultTypeCB.SelectedIndex == -1)
            {
                ResultTypeError.IsVisible = true;
                return;
            }

            Regex regex = new Regex(@"^[a-zA-Z0-9 ]*$");

            if (!regex.IsMatch(CustomFieldNameTB.Text))
            {
                 await DisplayAlert("Error", "Field name can't contain special characters like (!@#$%^&*(){}<>.[]). Use letters and numbers only.", "Ok");
                return;
            }

            if (int.TryParse((CustomFieldNameTB.Text.Trim().Substring(0, 1)), out _))
            {
                await DisplayAlert("Error", "Field name cannot begin with a number. Please use letter at the begining of the field name.", "Ok");
                return;
            }

            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                string CustomFieldName = CustomFieldNameTB.Text.Replace(" ", "").Trim();

                var Database = db.DatabaseInforamtion.First();

                if (string.IsNullOrEmpty(Database.CutomFields))
                {
                    Database.CutomFields = "<C></C>";
                }

                XElement Parent = XElement.Parse(Database.CutomFields);

                if (Edit)
                {
                    // The replacement element is looked up again by the same tag on the following
                    // lines, so Shown and the menu text are added to the new element, not the old
                    // one.
                    Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).ReplaceWith(new XElement(CustomFieldNameTB.Text.Replace(" ", "").Trim(), new XAttribute("Name", CustomFieldNameTB.Text.Trim()), new XAttribute("Type", ResultTypeCB.SelectedIndex)));

                    if (AlwaysShownCheckBox.IsChecked)
                    {
                        Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).Add(new XAttribute("Shown", ""));
                    }

                    if (ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker)
                    {
                        // Unlike sub-field menus, single-field menu text is stored as typed,
                        // without trimming.
                        Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).SetValue(MenuItemsTB.Text);
                    }                   
                }
                else
                {
                    // Same reservation rule as in SaveMultiCustomField.
                    if (db.ReservedCustomFields.Where(x => x.Name == CustomFieldName).Any())
                    {
                        await DisplayAlert("Error", "The word " + CustomFieldNameTB.Text + " can't be used as a field name because it is already used earlier. Even if you delete the field " + CustomFieldNameTB.Text + " you still can't use it. Please select another word", "Ok");
                        return;
                    }

                    // The element is added to the in-memory tree first, but it is persisted only
                    // by the SaveChanges that follows the XML rewrite.
                    Parent.Add(new XElement(CustomFieldNameTB.Text.Replace(" ", "").Trim(), new XAttribute("Name", CustomFieldNameTB.Text.Trim()), new XAttribute("Type", ResultTypeCB.SelectedIndex)));

                    if (AlwaysShownCheckBox.IsChecked)
                    {
                        Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).Add(new XAttribute("Shown", ""));
                    }

                    if (ResultTypeCB.SelectedIndex == (int)XmlViewTypes.Picker)
                    {
                        Parent.Element(CustomFieldNameTB.Text.Replace(" ", "").Trim()).SetValue(MenuItemsTB.Text);
                    }

                    // The name is reserved once the new element is in place, so it can never be
                    // reused.
                    db.ReservedCustomFields.Add(new ReservedCustomFields { Name = CustomFieldName });
                    db.SaveChanges();
                }

                // The whole document is written back as one string, and only the CutomFields
                // column is marked as modified.
                Database.CutomFields = Parent.ToString();
                db.DatabaseInforamtion.Attach(Database);
                db.Entry(Database).Property(x => x.CutomFields).IsModified = true;
                db.SaveChanges();
            }

            CustomFieldNameTB.Text = "";
            // Resetting both pickers to -1 leaves the form ready for another field. An edit closes
            // the page below.
            ResultTypeCB.SelectedIndex = NoResultsCB.SelectedIndex = -1;

            AlwaysShownCheckBox.IsChecked = false;
            if (Edit)
            {
                await DisplayAlert("Custom Field Edit", "Custom field edited successfully.", "Ok");
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert("Custom Field", "Custom field added successfully.", "Ok");
            }
        }
    }
}
