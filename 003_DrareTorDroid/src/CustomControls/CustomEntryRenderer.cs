/*
 * Paints the native Entry control's underline white, using a tint list on Lollipop and later and a
 * color filter on older versions.
 */
using Android.Content.Res;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace DrareTor.Droid.CustomControls
{
    public class CustomEntryRenderer : EntryRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Nothing is tinted when the native control is not built yet or the element is being
            // detached.
            if (Control == null || e.NewElement == null)
            {
                return;
            }
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                this.Control.BackgroundTintList = ColorStateList.ValueOf(global::Android.Graphics.Color.White);
            }
            else
            {
                this.Control.Background.SetColorFilter(global::Android.Graphics.Color.White, PorterDuff.Mode.SrcAtop);
            }

        }
    }
}
