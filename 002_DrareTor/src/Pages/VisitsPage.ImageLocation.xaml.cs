/*
 * Declares a private nested type on the partial page class that pairs two settable integers, Row
 * and Column.
 */
using DrareTor.CustomControls;
using DrareTor.Database;
using DrareTor.Services;
using Newtonsoft.Json;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Grid = Xamarin.Forms.Grid;
using Label = Xamarin.Forms.Label;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        /// <summary>
        /// Only code inside VisitsPage can use it; with no constructor, both values start at zero
        /// until set.
        /// </summary>
        private class ImageLocation
        {
            public int Row { set; get; }
            public int Column { set; get; }
        }
    }
}
