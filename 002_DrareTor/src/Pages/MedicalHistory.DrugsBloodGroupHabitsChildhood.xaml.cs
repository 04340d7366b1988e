/*
 * Holds the click handlers on the medical history page that edit one patient field in place: drugs
 * used, blood group, smoking, alcohol, breastfeeding, milestones or vaccination. Each handler
 * swaps a read-only label (the LK control) for an editor (a TB text control or a CB control with
 * SelectedIndex and Items) and adds Save and Cancel buttons to the label's parent StackLayout.
 * Cancel restores the label. Save writes only that one column of the PatientInformation row for
 * PatientId through a new DoctorDatabaseContext, then restores the label. The label text
 * NotSpecified stands in for a null column, and every handler maps it to and from an empty or
 * unselected editor.
 */
using DrareTor.Database;
using DrareTor.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DrareTor.Pages
{
	public partial class MedicalHistory : ContentPage
	{
		/// <summary>
		/// Free-text editor for the DrugsUsed column. Milestones_Clicked and Vaccination_Clicked
		/// repeat this flow step for step on their own controls and columns.
		/// </summary>
		private void DrugsUsed_Clicked(object sender, EventArgs e)
		{
			// A visible editor means an edit is already open. Without this guard, a second click
			// would append a second Save/Cancel container to the same parent.
			if (DrugsUsedTB.IsVisible)
				return;

			// Maps the placeholder back to null, so the entry opens empty instead of holding the
			// NotSpecified text, which would otherwise be saved as real data.
			DrugsUsedTB.Text = DrugsUsedLK.Text != NotSpecified ? DrugsUsedLK.Text : null;
			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					DrugsUsedTB
			},
			new List<View>
				{
					DrugsUsedLK
				});

			// New buttons are built on every open, so each lambda below is attached to fresh
			// instances and handlers never pile up across edits.
			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			// The label must sit directly inside a StackLayout. With any other parent, the as-cast
			// gives null and the next line throws.
			var ParentView = (DrugsUsedLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			DrugsUsedTB.Focus();

			// Cancel leaves whatever was typed in the editor. This is harmless because the next
			// open reloads the editor from the label.
			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					DrugsUsedLK
					},
					new List<View>
						{
							DrugsUsedTB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				// The label is updated before the database write, so if SaveChanges throws, the
				// label already shows text that was never stored.
				DrugsUsedLK.Text = StringServices.IsStringEmpty(DrugsUsedTB.Text) ? NotSpecified : DrugsUsedTB.Text;

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// The stub carries only the key and the one edited value. Marking just that
					// property modified makes Entity Framework send an UPDATE of that single
					// column, so the other columns are not overwritten with the stub's defaults.
					// If no row has PatientId, the update affects zero rows and SaveChanges
					// throws.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						DrugsUsed = StringServices.IsStringEmpty(DrugsUsedTB.Text) ? null : DrugsUsedTB.Text
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.DrugsUsed).IsModified = true;

					db.SaveChanges();
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					DrugsUsedLK
					},
					new List<View>
						{
							DrugsUsedTB
						});
			};
		}
		/// <summary>
		/// Choice editor for the BloodGroup column. The database stores the selected position in
		/// Items, not the item text. For example, picking the third item gives SelectedIndex 2,
		/// stores 2, and later shows Items[2]. Reordering the items therefore changes the meaning
		/// of stored values.
		/// </summary>
		private void BloodGroup_Clicked(object sender, EventArgs e)
		{
			if (BloodGroupCB.IsVisible)
				return;

			// Reselects the choice by matching the label's text against the items. A placeholder
			// label clears the selection with -1, which Save turns into null.
			if(BloodGroupLK.Text != NotSpecified)
				BloodGroupCB.SelectedItem = BloodGroupLK.Text;
			else
				BloodGroupCB.SelectedIndex = -1;
			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					BloodGroupCB
			},
			new List<View>
				{
					BloodGroupLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (BloodGroupLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			BloodGroupCB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					BloodGroupLK
					},
					new List<View>
						{
							BloodGroupCB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// SelectedIndex -1 (nothing chosen) becomes null, and any other index is
					// stored as a short.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						BloodGroup = BloodGroupCB.SelectedIndex != -1 ? (short?)BloodGroupCB.SelectedIndex : null
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.BloodGroup).IsModified = true;

					db.SaveChanges();
					// Unlike the text handlers, the label is set only after SaveChanges succeeds,
					// and it is rebuilt from the stored index, so it always matches what was
					// written.
					BloodGroupLK.Text = information.BloodGroup != null ? BloodGroupCB.Items[(int)information.BloodGroup] : NotSpecified;
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					BloodGroupLK
					},
					new List<View>
						{
							BloodGroupCB
						});
			};
		}
		/// <summary>
		/// Smoking uses the same index-as-short scheme as BloodGroup, so item order again defines
		/// the stored numbers.
		/// </summary>
		private void Smoking_Clicked(object sender, EventArgs e)
		{
			if (SmokingCB.IsVisible)
				return;

			if (SmokingLK.Text != NotSpecified)
				SmokingCB.SelectedItem = SmokingLK.Text;
			else
				SmokingCB.SelectedIndex = -1;

			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					SmokingCB
			},
			new List<View>
				{
					SmokingLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (SmokingLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			SmokingCB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					SmokingLK
					},
					new List<View>
						{
							SmokingCB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// SelectedIndex -1 becomes null, and any other index is stored as a short in
					// Smoking.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						Smoking = SmokingCB.SelectedIndex != -1 ? (short?)SmokingCB.SelectedIndex : null
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.Smoking).IsModified = true;

					db.SaveChanges();
					SmokingLK.Text = information.Smoking != null ? SmokingCB.Items[(int)information.Smoking] : NotSpecified;
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					SmokingLK
					},
					new List<View>
						{
							SmokingCB
						});
			};
		}
		/// <summary>
		/// Alcohol is a nullable bool, so only two item positions are meaningful.
		/// </summary>
		private void Alcohol_Clicked(object sender, EventArgs e)
		{
			if (AlcoholCB.IsVisible)
				return;

			if (AlcoholLK.Text != NotSpecified)
				AlcoholCB.SelectedItem = AlcoholLK.Text;
			else
				AlcoholCB.SelectedIndex = -1;

			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					AlcoholCB
			},
			new List<View>
				{
					AlcoholLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (AlcoholLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			AlcoholCB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					AlcoholLK
					},
					new List<View>
						{
							AlcoholCB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// Index 1 is stored as true, and any other selected index, normally 0, as
					// false. An item at index 2 would be saved as false and read back as Items[0].
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						Alcohol = AlcoholCB.SelectedIndex != -1 ? (bool?)(AlcoholCB.SelectedIndex == 1) : null
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.Alcohol).IsModified = true;

					db.SaveChanges();
					// Reverses the mapping: true shows Items[1] and false shows Items[0], so the
					// editor needs at least two items in that order.
					AlcoholLK.Text = information.Alcohol != null ? AlcoholCB.Items[(bool)information.Alcohol ? 1 : 0] : NotSpecified;
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					AlcoholLK
					},
					new List<View>
						{
							AlcoholCB
						});
			};
		}
		/// <summary>
		/// Breastfeeding uses the index-as-short scheme, written to the column named Brestfeeding.
		/// </summary>
		private void Brestfeeding_Clicked(object sender, EventArgs e)
		{
			if (BrestfeedingCB.IsVisible)
				return;

			if (BrestfeedingLK.Text != NotSpecified)
				BrestfeedingCB.SelectedItem = BrestfeedingLK.Text;
			else
				BrestfeedingCB.SelectedIndex = -1;
			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					BrestfeedingCB
			},
			new List<View>
				{
					BrestfeedingLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (BrestfeedingLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			BrestfeedingCB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					BrestfeedingLK
					},
					new List<View>
						{
							BrestfeedingCB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// SelectedIndex -1 becomes null, and any other index is stored as a short in
					// Brestfeeding.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						Brestfeeding = BrestfeedingCB.SelectedIndex != -1 ? (short?)BrestfeedingCB.SelectedIndex : null
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.Brestfeeding).IsModified = true;

					db.SaveChanges();
					BrestfeedingLK.Text = information.Brestfeeding != null ? BrestfeedingCB.Items[(int)information.Brestfeeding] : NotSpecified;
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					BrestfeedingLK
					},
					new List<View>
						{
							BrestfeedingCB
						});
			};
		}
		/// <summary>
		/// Free-text editor for the Milestones column, following the DrugsUsed flow.
		/// </summary>
		private void Milestones_Clicked(object sender, EventArgs e)
		{
			if (MilestonesTB.IsVisible)
				return;


			MilestonesTB.Text = MilestonesLK.Text != NotSpecified ? MilestonesLK.Text : null;
			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					MilestonesTB
			},
			new List<View>
				{
					MilestonesLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (MilestonesLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			MilestonesTB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					MilestonesLK
					},
					new List<View>
						{
							MilestonesTB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				// As with drugs used, the label changes before SaveChanges runs.
				MilestonesLK.Text = StringServices.IsStringEmpty(MilestonesTB.Text) ? NotSpecified : MilestonesTB.Text;

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// Empty text is stored as null, matching the NotSpecified label set just
					// above.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						Milestones = StringServices.IsStringEmpty(MilestonesTB.Text) ? null : MilestonesTB.Text
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.Milestones).IsModified = true;

					db.SaveChanges();
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					MilestonesLK
					},
					new List<View>
						{
							MilestonesTB
						});
			};
		}
		/// <summary>
		/// Free-text editor for the Vaccination column, following the DrugsUsed flow.
		/// </summary>
		private void Vaccination_Clicked(object sender, EventArgs e)
		{
			if (VaccinationTB.IsVisible)
				return;

			VaccinationTB.Text = VaccinationLK.Text != NotSpecified ? VaccinationLK.Text : null;
			CommonTasks.ShowHideListOfControls(
			new List<View>
			{
					VaccinationTB
			},
			new List<View>
				{
					VaccinationLK
				});

			var ContainerStackLayout = CommonTasks.ContainerStackLayout();
			var SaveBtn = CommonTasks.SaveButtonView();
			var CancelBtn = CommonTasks.CancelButtonView();

			ContainerStackLayout.Children.Add(SaveBtn);
			ContainerStackLayout.Children.Add(CancelBtn);

			var ParentView = (VaccinationLK.Parent as StackLayout);
			ParentView.Children.Add(ContainerStackLayout);
			VaccinationTB.Focus();

			CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					VaccinationLK
					},
					new List<View>
						{
							VaccinationTB
						});
			};

			SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
			{
				ParentView.Children.Remove(ContainerStackLayout);
				// The label is set before the write, so a failed save leaves it showing unsaved
				// text.
				VaccinationLK.Text = StringServices.IsStringEmpty(VaccinationTB.Text) ? NotSpecified : VaccinationTB.Text;

				using (DoctorDatabaseContext db = new DoctorDatabaseContext())
				{
					// Only the Vaccination column is marked modified below, so the stub's unset
					// members do not reach the database.
					PatientInformation information = new PatientInformation
					{
						Id = PatientId,
						Vaccination = StringServices.IsStringEmpty(VaccinationTB.Text) ? null : VaccinationTB.Text
					};

					db.PatientInformation.Attach(information);
					db.Entry(information).Property(x => x.Vaccination).IsModified = true;

					db.SaveChanges();
				}

				CommonTasks.ShowHideListOfControls(
					new List<View>
					{
					VaccinationLK
					},
					new List<View>
						{
							VaccinationTB
						});
			};
		}
	}
}
