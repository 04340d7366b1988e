/*
 * Takes a camera photo and sends it to a computer through a TcpConnectionServices object, which
 * the constructor builds from the page's status labels, button and progress control. On its first
 * appearance the page deletes the stored attachment folder and starts listening for the remote
 * broadcast on a background task. Taking a photo reads the size from the combo box, shows a
 * preview, disables the button and sends the resized bytes. Leaving the page ends the connection
 * and reopens the main menu unless an external link was just opened.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

using DrareTor.Services;

using Plugin.Media;
using Plugin.Media.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages {
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class SendAttachmentToComputer : ContentPage {
		public TcpConnectionServices PhoneConnection;
		bool NeedToShowMenu = true;
		bool NeedToBeginConnection = true;

		/// <summary>
		/// Both ports are read once, when the page is built, and handed to the connection object,
		/// so changed settings apply only to a new page.
		/// </summary>
		readonly int BroadcastingPortNumber = ApplicationProperties.BroadcastPort ();
		readonly int ConnectionPortNumber = ApplicationProperties.ConnectionPort ();

		public SendAttachmentToComputer () {
			InitializeComponent ();
			ApplicationSettings.MainPage.IsPresented = false;
			PhoneConnection = new TcpConnectionServices (NetworkStatusLabel, PhotoStatusLabel, TakePhotoBtn, SendingProgress, ConnectionPortNumber, BroadcastingPortNumber, 1000000);
			PhotoSizeCB.SelectedIndex = ApplicationProperties.PhotoSize ();
		}

		void SendingImg_PropertyChanged (object sender, PropertyChangedEventArgs e) {
			ImgFrame.IsVisible = SendingImg.IsVisible;
		}

		protected override bool OnBackButtonPressed () {
			if (NeedToShowMenu) {
				ApplicationSettings.MainPage.IsPresented = true;
			}
			PhoneConnection.EndConnection (false, false);
			return base.OnBackButtonPressed ();
		}
		async void BackButtonPressed (object sender, EventArgs e) {
			if (NeedToShowMenu) {
				ApplicationSettings.MainPage.IsPresented = true;
			}
			PhoneConnection.EndConnection (false, false);
			await Navigation.PopAsync ();
		}

		protected override void OnAppearing () {
			NeedToShowMenu = true;
			// This runs only on the first appearance, so returning from the camera or an external
			// app keeps the existing connection and folder.
			if (NeedToBeginConnection) {
				DeleteImagesPath ();
				NeedToBeginConnection = false;
				BeginConnection ();
			}
		}
		/// <summary>
		/// The listener runs on a thread-pool task, and awaiting it keeps the UI thread free.
		/// </summary>
		async void BeginConnection () {
			PhoneConnection.UserWantToClose = false;
			var task = new Task (PhoneConnection.ListenToRemoteBroadcasting);
			task.Start ();
			await task;
		}

		public async void TakePhotoAsAttachment (object sender, EventArgs e) {
			// Any earlier preview and status are cleared on the main thread before the camera
			// opens.
			Device.BeginInvokeOnMainThread (() => {
				PhotoStatusStack.IsVisible = false;
				PhotoStatusLabel.TextColor = Color.Default;
				SendingImg.Source = null;
				SendingImg.BindingContext = null;
				SendingImg.IsVisible = false;
			});
			try {
				await CrossMedia.Current.Initialize ();
				if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported) {
					await DisplayAlert ("No Camera", ":( No camera available.", "OK");
					return;
				}
				// Index 0 to 3 maps to Small, Medium, Large and Full; any other index, including
				// -1 when nothing is selected, stays Small.
				var size = PhotoSize.Small;
				switch (PhotoSizeCB.SelectedIndex) {
					case 0:
						size = PhotoSize.Small;
						break;
					case 1:
						size = PhotoSize.Medium;
						break;
					case 2:
						size = PhotoSize.Large;
						break;
					case 3:
						size = PhotoSize.Full;
						break;
				}
				var file = await CrossMedia.Current.TakePhotoAsync (new StoreCameraMediaOptions {
					PhotoSize = size,
					CompressionQuality = 90,
					Directory = "Attachments for Computer",
					Name = "1.jpg",
					AllowCropping = true
				});
				// A null file means the camera was cancelled, and the take-photo button was never
				// disabled.
				if (file == null)
					return;
				Device.BeginInvokeOnMainThread (() => {
					SendingImg.Source = file.Path;
					SendingImg.BindingContext = file.Path;
					PhotoStatusStack.IsVisible = true;
					SendingImg.IsVisible = true;
					PhotoStatusLabel.Text = "Prepering photo for sending";
					TakePhotoBtn.IsEnabled = false;
				});
				PhoneConnection.SendingCount = 0;
				// The button was passed to the connection object in the constructor, so it stays
				// disabled here and is re-enabled only on the error path below or by the
				// connection code.
				PhoneConnection.SendFileBytes (DependencyService.Get<PhotoResizer> ().ResizeImage (file.Path, 80));
			} catch (Exception ex) {
				await DisplayAlert ("Error", "The following problem is happend during the process of taking photo and sending: " + ex.Message + " Please close the application and open it agin.", "Ok");
				TakePhotoBtn.IsEnabled = true;
			}
		}
		void TakePhotoBtn_PropertyChanged (object sender, PropertyChangedEventArgs e) {
			// Resend is offered only while a preview exists and the take-photo button is enabled
			// again.
			ReSendPhotoBtn.IsVisible = (SendingImg.IsVisible && TakePhotoBtn.IsEnabled) ? true : false;
		}
		public void ResendPhoto_Clicked (object sender, EventArgs e) {
			PhoneConnection.SendingCount = 0;
			// A resend transmits the original file at the path kept in BindingContext, not the
			// resized bytes.
			PhoneConnection.SendFile (SendingImg.BindingContext.ToString ());
		}
		void OpenImg (object sender, EventArgs e) {
			DependencyService.Get<ISaveAndLoad> ().OpenFile (SendingImg.BindingContext.ToString ());
		}

		void PhotoSizeCB_SelectedIndexChanged (object sender, EventArgs e) {
			// Saved so the next session restores the choice through
			// ApplicationProperties.PhotoSize.
			Application.Current.Properties["PhotoSize"] = PhotoSizeCB.SelectedIndex;
			Application.Current.SavePropertiesAsync ();
		}
		void DeleteImagesPath () {
			// Errors are swallowed, so a missing or locked folder does not stop the connection
			// from starting.
			try {
				if (Application.Current.Properties.ContainsKey ("SendAttachmentPath")) {
					Directory.Delete (Application.Current.Properties["SendAttachmentPath"].ToString (), true);
				}
			} catch {
			}
		}

		void OpenWebsite (object sender, EventArgs e) {
			// Cleared so the back handlers do not reopen the menu; OnAppearing sets it back to
			// true.
			NeedToShowMenu = false;
			Device.OpenUri (new Uri ("http://www.medicalvendor.example"));
		}
		void OpenFacebook (object sender, EventArgs e) {
			NeedToShowMenu = false;
			Device.OpenUri (new Uri ("https://www.facebook.com/MedicalVendor.Example"));
		}
		void CallPhoneNumber (object sender, EventArgs e) {
			NeedToShowMenu = false;
			Device.OpenUri (new Uri ("tel:000000000000000"));
		}
		void OpenMap (object sender, EventArgs e) {
			NeedToShowMenu = false;
			Device.OpenUri (new Uri ("https://www.google.iq/maps/place/Example+Street"));
		}
	}
}
