using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrareTor.Database;
using DrareTor.Services;
using DrareTor.SettingsPages;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class DisplayCustomFieldsTests
    {
        [Fact]
        public async Task DeletingAFieldRemovesItFromTheDefinitionAndKeepsItsNameReserved()
        {
            string folder = TestDevice.Start();
            using (var db = new DoctorDatabaseContext(Path.Combine(folder, "DoctorDatabase.db")))
            {
                var info = db.DatabaseInforamtion.FirstOrDefault() ?? db.DatabaseInforamtion.Add(new DatabaseInforamtion { Version = ApplicatoinProperties.ApplicationVersion() }).Entity;
                info.CutomFields = "<C><BloodTest Name=\"Blood Test\" Type=\"4\">A\nB</BloodTest><Vitals Name=\"Vitals\" Shown=\"\"><Pulse Name=\"Pulse\" Type=\"0\" /><Mood Name=\"Mood\" Type=\"3\">Good\nBad</Mood></Vitals></C>";
                db.ReservedCustomFields.AddRange(new ReservedCustomFields { Name = "BloodTest" }, new ReservedCustomFields { Name = "Vitals" });
                db.SaveChanges();
            }
            ApplicationSettings.MainPage = new MasterDetailPage { Master = new ContentPage { Title = "Menu" }, Detail = new NavigationPage(new ContentPage()) };
            Application.Current.MainPage = ApplicationSettings.MainPage;

            var page = new DisplayCustomFields();
            await ApplicationSettings.MainPage.Detail.Navigation.PushAsync(page);
            var list = page.FindByName<ListView>("CustomFieldsList");
            var rows = list.ItemsSource.Cast<DisplayCustomFields.CustomFieldInfo>().ToList();
            Assert.Equal(new[] { "Blood Test", "Vitals" }, rows.Select(x => x.Name));
            Assert.Equal(new[] { "Type: Menu", "Pulse (Integer), Mood (Menu)" }, rows.Select(x => x.Details));
            Assert.Equal(new[] { false, true }, rows.Select(x => x.Shown));

            // The Delete button of Blood Test's row, as the list's template builds it.
            var cell = (ViewCell)list.ItemTemplate.CreateContent();
            cell.BindingContext = rows[0];
            TestDevice.Answer(true);
            cell.View.LogicalChildren.OfType<StackLayout>().Last().Children.OfType<Button>().Single(x => x.Text == "Delete").SendClicked();
            for (int i = 0; i < 100 && list.ItemsSource.Cast<object>().Count() != 1; i++)
                await Task.Delay(50);

            using (var db = new DoctorDatabaseContext())
            {
                Assert.Equal(new[] { "Vitals" }, XElement.Parse(db.DatabaseInforamtion.First().CutomFields).Elements().Select(x => x.Name.LocalName));
                Assert.Equal(2, db.ReservedCustomFields.Count());
            }
            Assert.Equal("Vitals", list.ItemsSource.Cast<DisplayCustomFields.CustomFieldInfo>().Single().Name);
        }
    }
}
