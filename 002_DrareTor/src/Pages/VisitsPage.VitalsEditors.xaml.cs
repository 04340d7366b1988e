/*
 * Inline editors for the vitals on the visit page, where each handler swaps a read-only label for
 * an entry or picker and adds a freshly built Save/Cancel row under it. The editor is prefilled
 * from the label unless the label shows NotSpecified. Save checks the text by parsing it and
 * copies it back to the label. It then writes only the edited columns of the Visitors row whose Id
 * is VisitId, using an attached stub entity, so the other columns of that visit are left alone.
 * Cancel removes the row and brings the label back without touching the database. Each handler
 * returns early while its editor is visible, so a second tap cannot add a second Save/Cancel row.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        // Vitals editing handlers
        private void BloodPressure_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (SYSTB.IsVisible)
                return;

            // The label text goes back into the entry unless it is the NotSpecified placeholder,
            // so an unset value opens as an empty box rather than with the placeholder word in it.
            SYSTB.Text = SYSLK.Text != NotSpecified ? SYSLK.Text : null;
            DIATB.Text = DIALK.Text != NotSpecified ? DIALK.Text : null;

            // The entries take the labels' place; the Cancel and Save handlers call the same
            // helper with the lists swapped to undo this.
            CommonTasks.ShowHideListOfControls(new List<View>() { SYSTB, DIATB }, new List<View> { SYSLK, DIALK });

            // A new container and new buttons are built on every entry into edit mode. The
            // visibility guard above keeps this to one row at a time.
            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();


            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            // The row goes into the layout that holds PressureError, next to the pressure fields.
            // Both handlers capture this same ParentView and ContainerViewSaveCancel, so each
            // removes exactly the row added here.
            var ParentView = PressureError.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            SYSTB.Focus();

            // Cancel leaves SYSLK and DIALK unchanged; whatever was typed is dropped, and the next
            // open refills the entries from the labels anyway.
            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                CommonTasks.ShowHideListOfControls(new List<View>() { SYSLK, DIALK }, new List<View> { SYSTB, DIATB, PressureError });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                // sys and dia stay 0 when their box is empty, but an empty box is stored as null
                // below, never as 0.
                int sys = 0, dia = 0;
                //Check if the two values are unacceptable
                if ((!StringServices.IsStringEmpty(SYSTB.Text) && !int.TryParse(SYSTB.Text, out sys))
                    || (!StringServices.IsStringEmpty(DIATB.Text) && !int.TryParse(DIATB.Text, out dia)))
                {
                    PressureError.IsVisible = true;
                    return;
                }

                // This is reached only after validation passes, so a failed save keeps the
                // Save/Cancel row available for another try.
                ParentView.Children.Remove(ContainerViewSaveCancel);

                // The label gets the raw entry text, not the parsed number.
                SYSLK.Text = StringServices.IsStringEmpty(SYSTB.Text) ? NotSpecified : SYSTB.Text;
                DIALK.Text = StringServices.IsStringEmpty(DIATB.Text) ? NotSpecified : DIATB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // The stub carries only the key and the two edited columns. Attach tracks it
                    // as unchanged, so the IsModified flags below are what make SaveChanges write
                    // SYS and DIA; without them nothing is updated.
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        SYS = StringServices.IsStringEmpty(SYSTB.Text) ? (int?)null : sys,
                        DIA = StringServices.IsStringEmpty(DIATB.Text) ? (int?)null : dia
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.SYS).IsModified = true;
                    context.Entry(v).Property(x => x.DIA).IsModified = true;
                    context.SaveChanges();
                    // A unit is shown only next to a stored value, so clearing a value also hides
                    // its unit.
                    SYSUnit.IsVisible = (v.SYS != null);
                    DIAUnit.IsVisible = (v.DIA != null);
                }

                // The error label is hidden as well, in case an earlier failed save showed it.
                CommonTasks.ShowHideListOfControls(new List<View>() { SYSLK, DIALK }, new List<View> { SYSTB, DIATB, PressureError });
            };

        }

        /// <summary>
        /// Works like the blood pressure editor, but for a single int value stored in PulseRate.
        /// </summary>
        private void PulseRate_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (PulseRateTB.IsVisible)
                return;

            PulseRateTB.Text = PulseRateLK.Text != NotSpecified ? PulseRateLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View>() { PulseRateTB }, new List<View> { PulseRateLK });


            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();


            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            // Here the row is added to the label's grandparent, whereas blood pressure used the
            // error label's direct parent. A change to the XAML nesting has to be matched in this
            // chain.
            var ParentView = PulseRateLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            PulseRateTB.Focus();

            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                CommonTasks.ShowHideListOfControls(new List<View>() { PulseRateLK }, new List<View> { PulseRateTB, PulseRateError });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                int pulseRate = 0;
                //Check if the value is unacceptable
                if (!StringServices.IsStringEmpty(PulseRateTB.Text) && !int.TryParse(PulseRateTB.Text, out pulseRate))
                {
                    PulseRateError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(ContainerViewSaveCancel);

                PulseRateLK.Text = StringServices.IsStringEmpty(PulseRateTB.Text) ? NotSpecified : PulseRateTB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // Only PulseRate is flagged as modified, so the pressure and other vitals
                    // columns of this visit are not overwritten by the stub's default values.
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        PulseRate = StringServices.IsStringEmpty(PulseRateTB.Text) ? (int?)null : pulseRate
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.PulseRate).IsModified = true;
                    context.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { PulseRateLK }, new List<View> { PulseRateTB, PulseRateError });
            };

        }

        /// <summary>
        /// Works like the pulse editor, but parses a double into BodyTemperature.
        /// </summary>
        private void Temperature_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (TemperatureTB.IsVisible)
                return;

            TemperatureTB.Text = TemperatureLK.Text != NotSpecified ? TemperatureLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View>() { TemperatureTB }, new List<View> { TemperatureLK });


            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();


            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            var ParentView = TemperatureLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            TemperatureTB.Focus();

            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                CommonTasks.ShowHideListOfControls(new List<View>() { TemperatureLK }, new List<View> { TemperatureTB, TemperatureError });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                double temperature = 0;
                //Check if the value is unacceptable
                if (!StringServices.IsStringEmpty(TemperatureTB.Text) && !double.TryParse(TemperatureTB.Text, out temperature))
                {
                    TemperatureError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(ContainerViewSaveCancel);

                TemperatureLK.Text = StringServices.IsStringEmpty(TemperatureTB.Text) ? NotSpecified : TemperatureTB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // An empty box becomes a null temperature; a parsed value such as 37.2 is
                    // stored as is.
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        BodyTemperature = StringServices.IsStringEmpty(TemperatureTB.Text) ? (double?)null : temperature
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.BodyTemperature).IsModified = true;
                    context.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { TemperatureLK }, new List<View> { TemperatureTB, TemperatureError });
            };

        }

        /// <summary>
        /// Works like the pulse editor for an int RespiratoryRate value, with its own error label
        /// and its own Save/Cancel row.
        /// </summary>
        private void RespiratoryRate_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (RespiratoryRateTB.IsVisible)
                return;

            RespiratoryRateTB.Text = RespiratoryRateLK.Text != NotSpecified ? RespiratoryRateLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View>() { RespiratoryRateTB }, new List<View> { RespiratoryRateLK });


            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();


            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            var ParentView = RespiratoryRateLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            RespiratoryRateTB.Focus();

            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                CommonTasks.ShowHideListOfControls(new List<View>() { RespiratoryRateLK }, new List<View> { RespiratoryRateTB, RespiratoryRateError });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                int respiratoryRate = 0;
                //Check if the value is unacceptable
                if (!StringServices.IsStringEmpty(RespiratoryRateTB.Text) && !int.TryParse(RespiratoryRateTB.Text, out respiratoryRate))
                {
                    RespiratoryRateError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(ContainerViewSaveCancel);

                RespiratoryRateLK.Text = StringServices.IsStringEmpty(RespiratoryRateTB.Text) ? NotSpecified : RespiratoryRateTB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // Only RespiratoryRate is flagged as modified, so the other columns of the
                    // visit row stay as they are in the database.
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        RespiratoryRate = StringServices.IsStringEmpty(RespiratoryRateTB.Text) ? (int?)null : respiratoryRate
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.RespiratoryRate).IsModified = true;
                    context.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { RespiratoryRateLK }, new List<View> { RespiratoryRateTB, RespiratoryRateError });
            };

        }

        /// <summary>
        /// Edits hydration through a picker instead of a text entry, so Save has no parse check and
        /// no error label.
        /// </summary>
        private void Hydration_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (HydrationCB.IsVisible)
                return;

            // A set label is matched back to a picker item by its text; NotSpecified clears the
            // selection with index -1.
            if (HydrationLK.Text != NotSpecified)
                HydrationCB.SelectedItem = HydrationLK.Text;
            else
                HydrationCB.SelectedIndex = -1;

            CommonTasks.ShowHideListOfControls(new List<View>() { HydrationCB }, new List<View> { HydrationLK });


            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();



            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            var ParentView = HydrationLK.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            // Focus goes to the picker so the user can choose at once.
            HydrationCB.Focus();

            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                // Cancel restores the label as it was, whatever was picked.
                CommonTasks.ShowHideListOfControls(new List<View>() { HydrationLK }, new List<View> { HydrationCB });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                // The row is removed before saving, because picker input needs no validation that
                // could keep the editor open.
                ParentView.Children.Remove(ContainerViewSaveCancel);

                using (var context = new DoctorDatabaseContext())
                {
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        HydrationStatus = (HydrationCB.SelectedIndex <= 0) ? null : HydrationCB.SelectedIndex.ToString()
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.HydrationStatus).IsModified = true;
                    context.SaveChanges();
                    // The label is rebuilt from the stored index after saving: "2" maps back to
                    // Items[2], and null shows NotSpecified. Choosing item 0 therefore also shows
                    // NotSpecified.
                    HydrationLK.Text = v.HydrationStatus != null ? HydrationCB.Items[int.Parse(v.HydrationStatus)] : NotSpecified;
                }

                CommonTasks.ShowHideListOfControls(new List<View>() { HydrationLK }, new List<View> { HydrationCB });
            };

        }

        /// <summary>
        /// Works like the pulse editor for an int Spo2 value.
        /// </summary>
        private void Spo2_Clicked(object sender, EventArgs e)
        {
            //////Check if already visible =>nothing to do
            if (Spo2TB.IsVisible)
                return;

            // Spo2TB is prefilled from Spo2LK unless the label shows the NotSpecified placeholder.
            Spo2TB.Text = Spo2LK.Text != NotSpecified ? Spo2LK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View>() { Spo2TB }, new List<View> { Spo2LK });


            var ContainerViewSaveCancel = CommonTasks.ContainerStackLayout();


            //Create view Buttons for Save and Cancel
            var ControlViewSaveBtn = CommonTasks.SaveButtonView();
            var ControlViewCancelBtn = CommonTasks.CancelButtonView();

            ContainerViewSaveCancel.Children.Add(ControlViewSaveBtn);
            ContainerViewSaveCancel.Children.Add(ControlViewCancelBtn);

            // As for pulse, the Save/Cancel row is added two levels above the label.
            var ParentView = Spo2LK.Parent.Parent as StackLayout;
            ParentView.Children.Add(ContainerViewSaveCancel);

            Spo2TB.Focus();

            ControlViewCancelBtn.Clicked += delegate (object senderCancelBtn, EventArgs eCancelBtn)
            {
                ParentView.Children.Remove(ContainerViewSaveCancel);

                CommonTasks.ShowHideListOfControls(new List<View>() { Spo2LK }, new List<View> { Spo2TB, Spo2Error });
            };

            ControlViewSaveBtn.Clicked += delegate (object senderSaveBtn, EventArgs eSaveBtn)
            {
                int spo2 = 0;
                //Check if the value is unacceptable
                if (!StringServices.IsStringEmpty(Spo2TB.Text) && !int.TryParse(Spo2TB.Text, out spo2))
                {
                    Spo2Error.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(ContainerViewSaveCancel);

                Spo2LK.Text = StringServices.IsStringEmpty(Spo2TB.Text) ? NotSpecified : Spo2TB.Text;

                using (var context = new DoctorDatabaseContext())
                {
                    // The stub carries only the key and Spo2, and only Spo2 is flagged as
                    // modified, so this is the only column updated.
                    var v = new Visitors()
                    {
                        Id = VisitId,
                        Spo2 = StringServices.IsStringEmpty(Spo2TB.Text) ? (int?)null : spo2
                    };
                    context.Visitors.Attach(v);
                    context.Entry(v).Property(x => x.Spo2).IsModified = true;
                    context.SaveChanges();
                }

                // Spo2Error is hidden here too, in case an earlier failed attempt showed it.
                CommonTasks.ShowHideListOfControls(new List<View>() { Spo2LK }, new List<View> { Spo2TB, Spo2Error });
            };

        }
    }
}
