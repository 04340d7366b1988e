// Stand-in for the Android views the head's entry renderers style (no Android here): colours,
// ColorStateList, PorterDuff, Drawable, EditText and its key listener, ResourceIdManager, and
// Xamarin.Forms' EntryRenderer, which the stand-in screen attaches to an entry typed into
// (StandInPlatform.Typed). Styling is kept on the view objects; nothing is drawn.
using System;
using System.Linq;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text.Method;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) => this.argb = argb;

        public int ToArgb() => argb;

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
    }

    public class PorterDuff
    {
        public sealed class Mode
        {
            Mode()
            {
            }

            public static Mode SrcAtop { get; } = new Mode();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            FilterColor = color;
            FilterMode = mode;
        }

        internal Color FilterColor { get; private set; }
        internal PorterDuff.Mode FilterMode { get; private set; }
    }
}

namespace Android.Content.Res
{
    public class ColorStateList
    {
        ColorStateList(Color color) => DefaultColor = color;

        public Color DefaultColor { get; }

        public static ColorStateList ValueOf(Color color) => new ColorStateList(color);
    }
}

namespace Android.Text.Method
{
    public interface IKeyListener
    {
    }

    /// <summary>Lets only the given characters be typed.</summary>
    public class DigitsKeyListener : IKeyListener
    {
        DigitsKeyListener(string accepted) => Accepted = accepted;

        internal string Accepted { get; }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);
    }
}

namespace Android.Views
{
    public class View
    {
        public Drawable Background { get; set; } = new Drawable();
        public ColorStateList BackgroundTintList { get; set; }
    }
}

namespace Android.Widget
{
    public class EditText : Android.Views.View
    {
        public IKeyListener KeyListener { get; set; }

        /// <summary>The part of the typed text that the key listener lets in (all of it with none).</summary>
        internal string Typed(string text) =>
            KeyListener is DigitsKeyListener digits ? new string(text.Where(c => digits.Accepted.IndexOf(c) >= 0).ToArray()) : text;
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Updates the ids of library resources; the stand-in's ids are final.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsEditText : global::Android.Widget.EditText
    {
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class EntryRenderer
    {
        [Obsolete("This constructor is obsolete as of version 2.5. Please use EntryRenderer(Context) instead.")]
        public EntryRenderer()
        {
        }

        public Entry Element { get; private set; }

        public FormsEditText Control { get; private set; }

        /// <summary>Attaches the renderer to an entry, as the platform does when the entry is shown.</summary>
        public void SetElement(VisualElement element)
        {
            Entry oldElement = Element;
            Element = (Entry)element;
            OnElementChanged(new ElementChangedEventArgs<Entry>(oldElement, Element));
        }

        /// <summary>Creates the native control for a new element.</summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (e.NewElement != null && Control == null)
                Control = new FormsEditText();
        }
    }
}
