using System;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Text.Method;
namespace DrareTor.Droid.CustomControls
{
    [Obsolete]
    public class CustomNumericEntryRenderer : EntryRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control == null || Element.Keyboard != Keyboard.Numeric)
                return;

            // On a numeric keyboard, typing is limited to the digits and '.'; a minus sign or a
            // comma cannot be entered. An entry with another keyboard keeps what is typed.
            Control.KeyListener = DigitsKeyListener.GetInstance("1234567890.");
        }
    }
}
