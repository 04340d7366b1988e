using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class ApplicationProperties
    {
        // this group of static services are providing an easy method to access the application properties,
        // the default value are provided also here for developer to copy and past

        // dev note ( this method accepts only property with boolean value)
        public static bool IsPropertyChecked(string PropertyName)
        {
            if (Application.Current.Properties.ContainsKey(PropertyName) && System.Convert.ToBoolean(Application.Current.Properties[PropertyName]))
                return true;
            else
                return false;
        }


        // this function is to discovery if this peroperty is exist in the applicatoin properites file (used when adding new roules after first publsihment) 
        public static bool IsPropertyExist(string PropertyName)
        {
            if (Application.Current.Properties.ContainsKey(PropertyName))                
                return true;
            else
                return false;
        }

        // this method is used to discovery if the database version is uptodate or it needs to be updated , this will be implemented after the database are opend
        public static int ApplicationVersion()
        {
            // this static property are making the application version recognizable from every where in the app
            return 42; 
        }

        public static Color ApplicationColor()
        {
            if (IsPropertyExist("Color"))
            {
                string[] ColorStrings = Application.Current.Properties["Color"].ToString().Split(',');
                return Color.FromRgb(int.Parse(ColorStrings[0]), int.Parse(ColorStrings[1]), int.Parse(ColorStrings[2]));
            }
            else
            {
                return Color.FromRgb(0, 174, 231);
            }
        }

        public static string DoctorName()
        {
            if (Application.Current.Properties.ContainsKey("DoctorName") && Application.Current.Properties["DoctorName"] != null)
            {
                return Application.Current.Properties["DoctorName"].ToString();
            }
            else
            {
                return "";
            }
        }

        public static string DateFormat()
        {
            if (Application.Current.Properties.ContainsKey("DateFormat"))
                return Application.Current.Properties["DateFormat"].ToString();
            else
                return "yyyy/MM/dd";
        }

        public static int PhotoSize()
        {
            if (Application.Current.Properties.ContainsKey("PhotoSize"))
                return int.Parse(Application.Current.Properties["PhotoSize"].ToString());
            else
            {
                Application.Current.Properties["PhotoSize"] = 1;
                Application.Current.SavePropertiesAsync();
                return 1;
            }
        }

        public static int BroadcastPort()
        {
            if (Application.Current.Properties.ContainsKey("BrodcastPort") && Application.Current.Properties["BrodcastPort"] != null)
                return int.Parse(Application.Current.Properties["BrodcastPort"].ToString());
            else
                return 11010;
        }

        public static int ConnectionPort()
        {
            if (Application.Current.Properties.ContainsKey("ConnectionPort") && Application.Current.Properties["ConnectionPort"] != null)
                return int.Parse(Application.Current.Properties["ConnectionPort"].ToString());
            else
                return 9010;
        }
    }
}
