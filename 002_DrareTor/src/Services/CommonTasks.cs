/*
 * Builds shared Xamarin.Forms pieces for pages: it toggles visibility for groups of views and
 * makes Save and Cancel buttons whose text, colours and centring all come from a Style. It also
 * makes a centred horizontal StackLayout to hold those buttons side by side.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class CommonTasks
    {
        public static void ShowHideListOfControls(List<View> ShownList, List<View> HiddenList)
        {
            // The shown list is handled first, so a view placed in both lists ends up hidden.
            ShownList.ForEach(x => { x.IsVisible = true; });
            HiddenList.ForEach(x => { x.IsVisible = false; });
        }

        // this class generats the SAVE button style
        public static Style SaveButtonStyle()
        {
            // A new Style is built on every call, so buttons never share a Style instance, and the
            // caption itself is set by a Setter rather than on the button.
            return new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.TextProperty, Value = "Save"},
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#06AADF")},
                    new Setter { Property = Button.TextColorProperty, Value = Color.White},
                    new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.Center}
                }
            };
        }

        // this class generats the CANCEL button style
        public static Style CancelButtonStyle()
        {
            return new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.TextProperty, Value = "Cancel"},
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#D5D5D5")},
                    new Setter { Property = Button.TextColorProperty, Value = Color.Black},
                    new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.Center}
                }
            };
        }

        // this method is used to create save button any where in the application
        public static Button SaveButtonView()
        {
            // Text and colours come only from the Style, so a later direct Text assignment on the
            // returned button overrides the "Save" setter.
            Button SaveButton = new Button();
            SaveButton.Style = SaveButtonStyle();
            return SaveButton;
        }

        // this method is used to create cancel button any where in the application
        public static Button CancelButtonView()
        {
            Button CancelButton = new Button();
            CancelButton.Style = CancelButtonStyle();
            return CancelButton;
        }

        /// <summary>
        /// Returned empty; callers add the buttons, which then sit in a centred row.
        /// </summary>
        public static StackLayout ContainerStackLayout()
        {
            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
        }

    }
}
