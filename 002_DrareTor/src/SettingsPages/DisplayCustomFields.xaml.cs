/*
 * Lists the custom fields that are stored as XML in the single DatabaseInforamtion row, and lets
 * the user add, edit or delete them. Each child element of the root is one field: its element name
 * is the Tag used to find it, and its Name and Type attributes (or its child elements, for a field
 * made of sub-fields) make up the shown text. Adding and editing push AddCustomFields, and the
 * list is reloaded in OnAppearing when the user returns. Deleting removes the element and saves
 * only that column.
 */
using DrareTor.Database;
using DrareTor.Services;
using System;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisplayCustomFields : ContentPage
    {
        // Type codes as AddCustomFields stores them: a single field's ResultTypeCB index and a
        // sub-field's type picker index.
        string[] FieldTypes = { "Integer", "Decimal", "String", "Text", "Menu" };
        string[] SubFieldTypes = { "Integer", "Decimal", "String", "Menu" };
        /// <summary>
        /// Set to false before pushing AddCustomFields, so the side menu stays closed while that
        /// page is on top.
        /// </summary>
        bool NeedToShowMenu = true;

        public DisplayCustomFields()
        {
            InitializeComponent();
            ApplicationSettings.MainPage.IsPresented = false;
        }

        protected override void OnAppearing()
        {
            // The list is reloaded each time, so an edit or an addition shows on return.
            NeedToShowMenu = true;
            FillCustomFields();
        }

        protected override void OnDisappearing()
        {
            if (NeedToShowMenu)
            {
                ApplicationSettings.MainPage.IsPresented = true;
            }
            base.OnDisappearing();
        }

        void FillCustomFields()
        {
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                string CustomFields = db.DatabaseInforamtion.First().CutomFields;
                // An empty or null column is read as an empty root, which gives an empty list.
                XElement Parent = XElement.Parse(string.IsNullOrEmpty(CustomFields) ? "<C></C>" : CustomFields);
                CustomFieldsList.ItemsSource = Parent.Elements().Select(x => new CustomFieldInfo
                {
                    Tag = x.Name.LocalName,
                    Name = x.Attribute("Name").Value,
                    // A field without sub-fields is a single field with its own Type.
                    Details = x.Elements().Count() == 0 ? "Type: " + FieldTypes[int.Parse(x.Attribute("Type").Value)]
                        : string.Join(", ", x.Elements().Select(s => s.Attribute("Name").Value + " (" + SubFieldTypes[int.Parse(s.Attribute("Type").Value)] + ")")),
                    Shown = x.Attribute("Shown") != null
                }).ToList();
            }
        }

        async void AddCustomFieldBtn_Clicked(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            await Navigation.PushAsync(new AddCustomFields());
        }

        async void EditCustomField_Clicked(object sender, EventArgs e)
        {
            NeedToShowMenu = false;
            // The field's Tag is passed so AddCustomFields can find the element by name.
            await Navigation.PushAsync(new AddCustomFields(((sender as Button).BindingContext as CustomFieldInfo).Tag));
        }

        async void DeleteCustomField_Clicked(object sender, EventArgs e)
        {
            CustomFieldInfo Field = (sender as Button).BindingContext as CustomFieldInfo;
            if (await DisplayAlert("Confirm Delete !", "Are you sure you want to delete the custom field " + Field.Name + "?", "Yes", "No"))
            {
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    var Database = db.DatabaseInforamtion.First();
                    XElement Parent = XElement.Parse(Database.CutomFields);
                    // The element is looked up by the Tag taken from the row, so exactly that
                    // field is removed.
                    Parent.Element(Field.Tag).Remove();
                    // The name stays in ReservedCustomFields, so it can't be used again.
                    Database.CutomFields = Parent.ToString();
                    // Attaching and marking only CutomFields as modified makes SaveChanges write
                    // just that column.
                    db.DatabaseInforamtion.Attach(Database);
                    db.Entry(Database).Property(x => x.CutomFields).IsModified = true;
                    db.SaveChanges();
                }
                // Reloads from the database so the list matches what was saved.
                FillCustomFields();
            }
        }

        /// <summary>
        /// A row of the custom fields list. Tag is the element name used to find the field again
        /// for editing or deleting.
        /// </summary>
        public class CustomFieldInfo
        {
            public string Tag { get; set; }
            public string Name { get; set; }
            public string Details { get; set; }
            public bool Shown { get; set; }
        }
    }
}
