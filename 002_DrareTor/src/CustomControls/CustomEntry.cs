/*
 * Two empty Entry subclasses; each behaves exactly like a plain Entry.
 */
using Xamarin.Forms;

namespace DrareTor.CustomControls;

public class CustomEntry : Entry
{
}

public class CustomNumericEntry : Entry
{
}
