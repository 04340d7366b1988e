using System;
using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class ApplicationSettings
    {
        // this is the page that is used in the navigation in every page to discovery the application container
        public static MasterDetailPage MainPage;

        public static bool IsRunFirstTime()
        {
            // The "Version" key marks that the app has run before. The defaults below are written
            // only on the first run, so a key added there later will be missing on installs that
            // already have "Version".
            if (Application.Current.Properties.ContainsKey("Version"))
            {
                Application.Current.Properties["Version"] = 14;// update the application verion which is new rulese will be set here
                Application.Current.SavePropertiesAsync();
                // this cases the method will send us to the login page directily
                return false;
            }
            else
            {
                // The first run writes the same version number as a returning run. The difference
                // is that only this branch seeds the defaults.
                Application.Current.Properties["Version"] = 14;// update the application verion which is new rulese will be set here

                // ------------------ add the strings formate ---------------

                Application.Current.Properties["DateFormat"] = "yyyy/MM/dd";
                // ------------------ add the strings formate end ---------------

                Application.Current.Properties["NeedFullAge"] = false;
                Application.Current.Properties["PhotoSize"] = 1;

                //------------------ Medical history: ------------------
                Application.Current.Properties["NeedOperations"] = Application.Current.Properties["NeedHospital"] = Application.Current.Properties["NeedSurgery"] = Application.Current.Properties["NeedFamilyHistory"] = Application.Current.Properties["NeedFractures"] = Application.Current.Properties["NeedBloodGroup"] = true;
                //------------------ Vital signs: ------------------
                Application.Current.Properties["NeedOSystems"] = Application.Current.Properties["NeedPresure"] = Application.Current.Properties["NeedPulseRate"] = Application.Current.Properties["NeedTemperature"] = Application.Current.Properties["NeedRespiratoryRate"] = Application.Current.Properties["NeedHydration"] = Application.Current.Properties["NeedSpo2"] = Application.Current.Properties["NeedWeight"] = Application.Current.Properties["NeedHeight"] = Application.Current.Properties["NeedBodyMassIndex"] = true;
                //------------------ Visits: ------------------
                Application.Current.Properties["NeedVisitFree"] = Application.Current.Properties["NeedVisitReview"] = Application.Current.Properties["NeedVisitCost"] = Application.Current.Properties["NeedReferredFrom"] = true;
                //------------------ Operations: ------------------
                Application.Current.Properties["NeedAssistantName"] = Application.Current.Properties["NeedAnesthetistName"] = Application.Current.Properties["NeedSurgeryType"] = Application.Current.Properties["NeedSurgerySite"] = Application.Current.Properties["NeedSurgeryLocation"] = Application.Current.Properties["NeedAnesthesiaType"] = Application.Current.Properties["NeedOperationPlace"] = Application.Current.Properties["NeedHPExam"] = Application.Current.Properties["NeedOperationFollowUp"] = Application.Current.Properties["NeedOperationCost"] = true;

                Application.Current.SavePropertiesAsync();
                // Returns true only when the "Version" key did not exist before this call, so a
                // second call in the same session returns false.
                return true;
            }
        }

        public static bool IsApplicationActivated()
        {
            if (Application.Current.Properties.ContainsKey("ActivationCode"))
            {
                // The app counts as activated only when the key exists and its value is neither
                // empty nor whitespace.
                if (string.IsNullOrEmpty(Application.Current.Properties["ActivationCode"].ToString()) || string.IsNullOrWhiteSpace(Application.Current.Properties["ActivationCode"].ToString()))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }


        // the activation function discovers if this version is a full version or a free version
        public static bool IsFreeVersion()
        {
            return ApplicationProperties.IsPropertyChecked("IsFreeVersion");
        }
    }

}
