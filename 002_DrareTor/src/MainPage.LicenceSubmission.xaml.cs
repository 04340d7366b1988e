/*
 * Sends a doctor's saved registration details and device identifiers to an activation server as an
 * HTTP GET query string, then acts on the plain-text reply. The activation path reads DoctorName,
 * Specialization, Address, PhoneNumber and ProgramKey from Application.Current.Properties, so
 * these must already be stored. A reply equal to the encrypted machine code counts as activated
 * and changes nothing. A KeyError or UsedKey reply switches the app to the free version. The demo
 * path sends the same details without the key to a separate endpoint.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Web;
using DrareTor.CustomControls;
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Ioc;

namespace DrareTor
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The property lookups run outside the try block, so a missing key or a null value throws
        /// before any request is sent.
        /// </summary>
        private async Task SubmitDoctorCompleteInfo()
        {
            string _machineCode = DependencyService.Get<MyDevice>().GetIdentifier();
        		
            // An empty parse yields a collection whose ToString joins the entries as name=value
            // pairs separated by &, so appending it to the URL forms the query string.
            NameValueCollection param = HttpUtility.ParseQueryString(string.Empty);
            param["Name"] = Uri.EscapeDataString(Application.Current.Properties["DoctorName"].ToString());
            param["Specialty"] = Uri.EscapeDataString(Application.Current.Properties["Specialization"].ToString());
            param["Address"] = Uri.EscapeDataString(Application.Current.Properties["Address"].ToString());
            param["Phone"] = Uri.EscapeDataString(Application.Current.Properties["PhoneNumber"].ToString());
            param["Key"] = Uri.EscapeDataString(Application.Current.Properties["ProgramKey"].ToString());
            param["MachineCode"] = Uri.EscapeDataString(_machineCode); 
            param["Manufacturer"] = Uri.EscapeDataString(DeviceInfo.Manufacturer);
            param["FirmwareVersion"] = Uri.EscapeDataString(DeviceInfo.VersionString);
            // The four hardware fields are joined with newline characters into a single parameter,
            // for example Platform=Android followed by a newline and Manufacturer=... and so on.
            param["DoctorHardwareInfo"] = Uri.EscapeDataString($"Platform={DeviceInfo.Platform}\nManufacturer={DeviceInfo.Manufacturer}\nIdiom={DeviceInfo.Idiom}\nModel={DeviceInfo.Model}");

            string resultStr = string.Empty;
            bool HasConnectionError = false;
            try
            {
                WebRequest request = WebRequest.Create("http://www.activation-server.example/MobileApplication/DoctorActivation?" + param);
              
                // If required by the server, set the credentials.
                request.Credentials = CredentialCache.DefaultCredentials;
             
                // Get the response.
                WebResponse response = request.GetResponse();
              
                // Get the stream containing content returned by the server.
                StreamReader reader = new StreamReader(response.GetResponseStream());
              
                // Read the content.
                resultStr = reader.ReadToEnd().Replace("\"", "");
             
                // Clean up the streams.
                reader.Close();
                response.Close();
            }
            catch
            {
                // Any failure to create, send or read the request lands here, and resultStr stays
                // empty.
                HasConnectionError = true; 
            }

            // The expected success reply is the machine code passed through FastEncrypt; quotes
            // were stripped on read, so a JSON-quoted reply still matches.
            var emcrp = EncryptString.FastEncrypt(_machineCode);
            // Both a connection failure and a matching reply leave the stored properties
            // untouched.
            if (HasConnectionError || emcrp == resultStr)
            {
                return;
            }

            // Only these two exact replies move the app to the free version; any other text falls
            // through to the else branch and returns unchanged.
            if (resultStr == "KeyError" || resultStr == "UsedKey")
            {
                Application.Current.Properties["IsFreeVersion"] = true;// go to free version
                // Saving persists the flag so it survives a restart.
                await Application.Current.SavePropertiesAsync();
                // Disabling the current page blocks further input on it.
                CurrentPage.IsEnabled = false;
            }
            else
            {
                return;
            }
        }

        private void SubmitFreeVersionInfo()
        {
            var Device = Resolver.Resolve<XLabs.Platform.Device.IDevice>();
            var uniqueidentifier = Device.Id;
            // XLabs may report the id as "unknown" in any letter case; only then is the platform
            // identifier used instead, and an empty id is kept as it is.
            if (!StringServices.IsStringEmpty(uniqueidentifier) && uniqueidentifier.ToLower() == "unknown")
            {
                uniqueidentifier = DependencyService.Get<MyDevice>().GetIdentifier();
            }

            NameValueCollection param = HttpUtility.ParseQueryString(string.Empty);
            param["Name"] = Uri.EscapeDataString(Application.Current.Properties["DoctorName"].ToString());
            param["Specialty"] = Uri.EscapeDataString(Application.Current.Properties["Specialization"].ToString());          
            param["Address"] = Uri.EscapeDataString(Application.Current.Properties["Address"].ToString());
            param["Phone"] = Uri.EscapeDataString(Application.Current.Properties["PhoneNumber"].ToString());
            param["MachineCode"] = Uri.EscapeDataString(uniqueidentifier); 
            param["Manufacturer"] = Uri.EscapeDataString(Device.Manufacturer);
            param["FirmwareVersion"] = Uri.EscapeDataString(Device.FirmwareVersion);

            string resultStr = string.Empty;
            // As in the activation path, the call is synchronous and every exception is caught
            // without effect.
            try
            {
                WebRequest request = WebRequest.Create("http://www.activation-server.example/MobileApplication/DoctorDemoVersion?" + param);
              
                // If required by the server, set the credentials.
                request.Credentials = CredentialCache.DefaultCredentials;
             
                // Get the response.
                WebResponse response = request.GetResponse();
              
                // Get the stream containing content returned by the server.
                StreamReader reader = new StreamReader(response.GetResponseStream());
              
                // Read the content.
                resultStr = reader.ReadToEnd().Replace("\"", "");
             
                // Clean up the streams.
                reader.Close();
                response.Close();
            }
            catch
            {
            }
        }
    }
}
