/*
 * Lets the user edit an operation's follow-up, cost and notes in place, and attach camera photos
 * to it. Each edit handler swaps a display link for a text box and adds a Save/Cancel panel to the
 * layout around the link. On save, only the edited column of the row with OperationId is written.
 * Photos are copied into a per-patient folder under the database saving path, shown in ImgsGrid2,
 * and recorded as attachments unless SaveAll is visible. The Completed handlers move keyboard
 * focus from one field to the next.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using DrareTor.Database;
using DrareTor.Services;
using static DrareTor.Services.CommonTasks;
using Microsoft.EntityFrameworkCore;

namespace DrareTor.Pages
{
    public partial class OperationsPage : ContentPage
    {
        private void FollowUp_LinkClicked(object sender, EventArgs e)
        {
            // A visible text box means an edit is already open; without this return a second tap
            // would add a second button panel and a second pair of handlers.
            if (FollowUpTB.IsVisible) return;

            // The NotSpecified placeholder is not copied into the box, so an unset value opens as
            // an empty field.
            FollowUpTB.Text = FollowUpLK.Text != NotSpecified ? FollowUpLK.Text : null;

            ShowHideListOfControls(new List<View>() { FollowUpTB }, new List<View>() { FollowUpLK });


            // A new panel is built for every edit and removed on save or cancel, so the handlers
            // attached below go away with it.
            var ButtonPanel = ContainerStackLayout();   
            var SaveButton = SaveButtonView();
            var CancelButton = CancelButtonView();
            ButtonPanel.Children.Add(SaveButton);
            ButtonPanel.Children.Add(CancelButton);

            // The link must sit directly inside a StackLayout; otherwise ParentView is null and
            // the Add call throws.
            var ParentView = FollowUpLK.Parent as StackLayout;
            ParentView.Children.Add(ButtonPanel);
            FollowUpTB.Focus();

            // Cancel leaves FollowUpLK.Text as it was, so the stored value stays on screen and
            // nothing is written.
            CancelButton.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(ButtonPanel);
                ShowHideListOfControls(new List<View>() { FollowUpLK}, new List<View>() { FollowUpTB });
            };

            SaveButton.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(ButtonPanel);

                // Empty input is shown as NotSpecified but stored as null.
                FollowUpLK.Text = StringServices.IsStringEmpty(FollowUpTB.Text) ? NotSpecified : FollowUpTB.Text;
                
                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    // A stub holding only Id and FollowUp is attached, so the other columns are
                    // not loaded. Only FollowUp is flagged as modified, so SaveChanges updates
                    // that one column of the row.
                    Operations op = new Operations
                    {
                        Id = OperationId,
                        FollowUp = StringServices.IsStringEmpty(FollowUpTB.Text) ? null : FollowUpTB.Text
                    };
                    db.Operations.Attach(op);
                    db.Entry(op).Property(x => x.FollowUp).IsModified = true;
                    db.SaveChanges();
                }


                ShowHideListOfControls(new List<View>() { FollowUpLK }, new List<View>() { FollowUpTB });
            };

        }


        private void Cost_Clicked(object sender, EventArgs e)
        {
            if (CostTB.IsVisible) return;

            CostTB.Text = CostLK.Text != NotSpecified ? CostLK.Text : null;

            ShowHideListOfControls(new List<View>() { CostTB }, new List<View>() { CostLK });


            var ButtonPanel = ContainerStackLayout();
            var SaveButton = SaveButtonView();
            var CancelButton = CancelButtonView();
            ButtonPanel.Children.Add(SaveButton);
            ButtonPanel.Children.Add(CancelButton);

            // The cost link sits one level deeper than the other links, so the panel is added to
            // its grandparent layout.
            var ParentView = CostLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(ButtonPanel);
            CostTB.Focus();

            CancelButton.Clicked += (senderCancelBtn, eCancelBtn) =>
            {

                ParentView.Children.Remove(ButtonPanel);

                // Cancel also hides CostError, so a parse error from a rejected save is not left
                // showing.
                ShowHideListOfControls(new List<View>() { CostLK }, new List<View>() { CostTB,CostError });
            };

            SaveButton.Clicked += (senderSaveBtn, eSaveBtn) =>
            {

                // Non-empty text that does not parse keeps the panel open and saves nothing. For
                // example, "abc" shows CostError, while "12.5" is parsed as 12.5 using the current
                // culture. Empty text skips parsing, d stays 0, and null is stored.
                double d = 0;
                if (!StringServices.IsStringEmpty(CostTB.Text) && !double.TryParse(CostTB.Text,out d))
                {
                    CostError.IsVisible = true;
                    return;
                }

                ParentView.Children.Remove(ButtonPanel);

                // The label shows the text exactly as typed, so "12.50" is displayed while 12.5 is
                // stored.
                CostLK.Text = StringServices.IsStringEmpty(CostTB.Text) ? NotSpecified : CostTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations op = new Operations
                    {
                        Id = OperationId,
                        Cost = StringServices.IsStringEmpty(CostTB.Text) ? default(double?) : d,
                    };
                    db.Operations.Attach(op);
                    db.Entry(op).Property(x => x.Cost).IsModified = true;
                    db.SaveChanges();
                }

                ShowHideListOfControls(new List<View>() { CostLK }, new List<View>() { CostTB ,CostError});
            };

        }

        private void NotesChange_LinkClicked(object sender, EventArgs e)
        {
            if (NotesTB.IsVisible) return;

            NotesTB.Text = NotesLK.Text != NotSpecified ? NotesLK.Text : null;

            ShowHideListOfControls(new List<View>() { NotesTB }, new List<View>() { NotesLK });


            var ButtonPanel = ContainerStackLayout();
            var SaveButton = SaveButtonView();
            var CancelButton = CancelButtonView();
            ButtonPanel.Children.Add(SaveButton);
            ButtonPanel.Children.Add(CancelButton);

            // Same edit pattern as follow-up; the notes link's direct parent must be a
            // StackLayout.
            var ParentView = NotesLK.Parent as StackLayout;
            ParentView.Children.Add(ButtonPanel);
            NotesTB.Focus();

            CancelButton.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(ButtonPanel);

                ShowHideListOfControls(new List<View>() { NotesLK }, new List<View>() { NotesTB });
            };

            SaveButton.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(ButtonPanel);
                NotesLK.Text = StringServices.IsStringEmpty(NotesTB.Text) ? NotSpecified : NotesTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    // Writes only the Notes column; every other column of the operation row is
                    // left as it is.
                    Operations op = new Operations
                    {
                        Id = OperationId,
                        Notes = StringServices.IsStringEmpty(NotesTB.Text) ? null : NotesTB.Text
                    };
                    db.Operations.Attach(op);
                    db.Entry(op).Property(x => x.Notes).IsModified = true;
                    db.SaveChanges();

                }

                ShowHideListOfControls(new List<View>() { NotesLK }, new List<View>() { NotesTB });
            };
        }

        /// <summary>
        /// Takes a camera photo, stores it under the patient's folder with the first free numbered
        /// name, shows it in the grid, and records it against the operation unless the page is
        /// still in save-all mode. A failed copy or save is told.
        /// </summary>
        public async void TakePhotoAsAttachment(object sender, EventArgs e)
        {
            // Any failure, from camera setup to the file copy or the database save, ends here and
            // is shown to the user.
            try
            {
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", ":( No camera available.", "OK");
                    return;
                }

                // The plugin's own copy is only temporary, because it is copied under the saving
                // path and then deleted below.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    PhotoSize = PhotoSize.Medium,
                    CompressionQuality = 80,
                    Directory = PatientId.ToString(),
                    Name = "1.jpg"
                });


                // A null file means the user closed the camera without taking a photo.
                if (file == null) return;


                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {

                    // Names are tried in order: if 1.jpg and 2.jpg exist, the photo gets 3.jpg; if
                    // only 2.jpg exists, 1.jpg is reused.
                    int fileNumber = 1;
                    string filename = "1.jpg";
                    while (File.Exists(Path.Combine(db.GetSavingPath(), (PatientId).ToString(), filename)))
                    {
                        fileNumber++;
                        filename = fileNumber.ToString() + ".jpg";
                    }

                    // The folder is created after the probe; while the folder is missing,
                    // File.Exists returns false, so the first photo is named 1.jpg.
                    if (!Directory.Exists(Path.Combine(db.GetSavingPath(), (PatientId).ToString())))
                    {
                        Directory.CreateDirectory(Path.Combine(db.GetSavingPath(), (PatientId).ToString()));
                    }



                    string filepath = Path.Combine(db.GetSavingPath(), (PatientId).ToString(), filename);

                    // File.Copy does not overwrite and throws if the target exists; the probe
                    // above picks a free name before this copy.
                    File.Copy(file.Path, filepath);

                    File.Delete(file.Path);

                    // BindingContext carries the full path, which the tap handler and the
                    // back-button cleanup read back.
                    var img = new Image()
                    {
                        WidthRequest = 80,
                        HeightRequest = 80,
                        Source = filepath,
                        BindingContext = filepath
                    };

                    var loc = GetNextLocation();

                    ImgsGrid2.Children.Add(img, loc.Column, loc.Row);
                    AddClickToAttachment(img);


                    // With SaveAll visible, no attachment row is written and ClassId stays unset.
                    // Otherwise the Id generated by SaveChanges is stored in ClassId.
                    if (!SaveAll.IsVisible)
                    {

                        OperationsAttachments attachment = new OperationsAttachments()
                        {
                            OperationId = OperationId,
                            FileName = filename,
                        };
                        db.OperationsAttachments.Add(attachment);
                        db.SaveChanges();
                        img.ClassId =  attachment.Id.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "The photo could not be added: " + ex.Message, "Ok");
            }
        }

        protected override bool OnBackButtonPressed()
        {

            // With SaveAll still visible, the file path held by every view in ImgsGrid2 is
            // deleted; each view's BindingContext must be non-null. The base result is returned in
            // every case.
            if (SaveAll.IsVisible && ImgsGrid2.Children.Count != 0)
            {
                foreach (View view in ImgsGrid2.Children)
                {
                    File.Delete(view.BindingContext.ToString());
                }
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Every attachment image gets its own recognizer, and all of them share one handler.
        /// </summary>
        private void AddClickToAttachment(View item)
        {
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (TapGestureRecognizer_Tapped);
            item.GestureRecognizers.Add(tapGestureRecognizer);
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // The path kept in the tapped view's BindingContext is passed to the platform's
            // ISaveAndLoad implementation to open.
            DependencyService.Get<ISaveAndLoad>().OpenFile((sender as View).BindingContext.ToString());
        }

        /// <summary>
        /// The Completed handlers form two focus chains: assistant, anesthetist, diagnosis,
        /// operation name, date; and follow-up, cost, notes.
        /// </summary>
        private void AssistantNameTB_Completed(object sender, EventArgs e)
        {
            AnesthetistNameTB.Focus();
        }

        private void AnesthetistNameTB_Completed(object sender, EventArgs e)
        {
            DiagnosisTB.Focus();
        }

        private void DiagnosisTB_Completed(object sender, EventArgs e)
        {
            OperationNameTB.Focus();
        }

        private void OperationNameTB_Completed(object sender, EventArgs e)
        {
            OperationDateDP.Focus();
        }

        private void FollowUpTB_Completed(object sender, EventArgs e)
        {
            CostTB.Focus();
        }

        private void CostTB_Completed(object sender, EventArgs e)
        {
            NotesTB.Focus();
        }
    }
}
