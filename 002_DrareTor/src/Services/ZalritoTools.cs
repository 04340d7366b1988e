using Xamarin.Forms;

namespace DrareTor.Services
{
    public static class ZalritoTools
    {
        /// <summary>
        /// Lays the page out again after views were shown or hidden.
        /// </summary>
        public static void RefreshPage(Page page)
        {
            page.ForceLayout();
        }
    }
}
