/*
 * Declares a plain enum of three display modes, valued zero through two by default.
 */
namespace DrareTor.Models
{
    public enum DisplayMode
    {
        Add,
        PreviousInfo,
        Details
    }
}
