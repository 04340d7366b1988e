/*
 * Shows and edits one surgical operation record of a patient, in one of three display modes passed
 * to the constructor. The constructor shows or hides the optional field frames from application
 * settings, and outside Add mode it fills the operations picker with the patient's operations and
 * selects one. Each *_Clicked handler follows the same pattern: it swaps a read-only label for an
 * editor, then adds a Save and Cancel button pair under the label's parent StackLayout. Save
 * writes only that one column of the row keyed by OperationId, through a short-lived
 * DoctorDatabaseContext, then swaps the controls back.
 */
using DrareTor.Database;
using DrareTor.Models;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrareTor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OperationsPage : ContentPage
    {
        /// <summary>
        /// Placeholder text shown in optional labels when the stored value is null; the editors
        /// compare against it so the placeholder is never loaded into a text box or picker as a
        /// real value.
        /// </summary>
        const string NotSpecified = "Not specified";
        /// <summary>
        /// Patient whose operations are listed; set in every mode by the constructor.
        /// </summary>
        long PatientId { get; set; }
        /// <summary>
        /// Key of the row that every Save handler updates; the handlers read it when Save is
        /// tapped, not when the editor opens.
        /// </summary>
        long OperationId { get; set; }
        /// <summary>
        /// Ids in the same order as the OperationsCB items, so picker index i maps to
        /// AllOperationsIds[i].
        /// </summary>
        List<long> AllOperationsIds = new List<long>();

        /// <summary>
        /// Display mode equals one of these values Add, PreviousInfo, Details
        /// </summary>
        /// <param name="Id">Patient Id in Add and PreviousInfo modes, but in Details mode it'll be Operation Id</param>
        public OperationsPage(long Id, DisplayMode DisplayMode)
        {
            // Must run first, because the lines below touch the named controls that
            // InitializeComponent creates.
            InitializeComponent();

            // Optional frames are only hidden, not removed, so their handlers and controls still
            // exist when a setting is off.
            AssistantNameFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedAssistantName");
            AnesthetistNameFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedAnesthetistName");
            SurgeryTypeFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedSurgeryType");
            SurgerySiteFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedSurgerySite");
            SurgeryLocationFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedSurgeryLocation");
            AnesthesiaTypeFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedAnesthesiaType");
            OperationPlaceFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedOperationPlace");
            HPExamFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedHPExam");
            FollowUpFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedOperationFollowUp");
            CostFrame.IsVisible = ApplicationProperties.IsPropertyChecked("NeedOperationCost");

            // One context serves all the constructor's queries and is disposed before the page is
            // shown; the edit handlers open their own.
            using (DoctorDatabaseContext ddc = new DoctorDatabaseContext())
            {
                //New operation
                if (DisplayMode == DisplayMode.Add)
                {
                    // Add mode returns early with no operation loaded: the picker is hidden, no
                    // delete button is added and AllOperationsIds stays empty. If no patient
                    // matches, FirstOrDefault yields null and the title ends with nothing after
                    // "for ".
                    this.PatientId = Id;
                    this.Title = "Add operation for " + ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.Name).FirstOrDefault();
                    OperationsCB.IsVisible = false;
                    return;
                }
                //in Details mode, id is operation's id
                this.PatientId = DisplayMode == DisplayMode.Details ? ddc.Operations.Where(x => x.Id == Id).Select(x => x.PatientId).First() : Id;
                // Uses First rather than FirstOrDefault, so outside Add mode the patient row must
                // exist or the constructor throws.
                this.Title = (DisplayMode == DisplayMode.Details ? "Operation Details of " : "Previous operations of ") + ddc.PatientInformation.Where(x => x.Id == PatientId).Select(x => x.Name).First();

                // Only Id and OperationDate are projected, which is enough to build the picker
                // labels without loading whole rows.
                var res = ddc.Operations.Where(x => x.PatientId == PatientId).Select(x => new { x.Id, x.OperationDate }).ToList();
                // Kept alongside the picker items in the same order, so a selected index can be
                // turned back into an operation id.
                AllOperationsIds = res.Select(x => x.Id).ToList();
                // Stays 0 in PreviousInfo mode, so the first listed operation is shown.
                int selectedindex = 0;
                for (int i = 0; i < res.Count; i++)
                {
                    // Numbering is by position in the query result, not by id. For example, the
                    // second row dated 5 March gives "Operation 2 (…)", with the date in the
                    // configured format; the time of day is dropped through .Date.
                    OperationsCB.Items.Add("Operation " + (i + 1).ToString() + " (" + res[i].OperationDate.Date.ToString(ApplicationProperties.DateFormat()) + ")");
                    // In Details mode the picker preselects the operation whose id was passed in.
                    // For example, with ids [7, 9, 12] and Id 9, selectedindex becomes 1.
                    if (DisplayMode == DisplayMode.Details && res[i].Id == Id)
                        selectedindex = i;
                }
                // Setting the index raises OperationsCB_SelectedIndexChanged, which shows the operation.
                OperationsCB.SelectedIndex = selectedindex;

                // The Delete toolbar item exists only in the two modes that show an existing
                // operation, because Add mode returned earlier.
                ToolbarItem deleteBtn = new ToolbarItem() { Text = "Delete", Order = ToolbarItemOrder.Primary };
                deleteBtn.Clicked += OperationDeleteBtn_Click;
                this.ToolbarItems.Add(deleteBtn);
            }
        }

        private void AssistantName_Clicked(object sender, EventArgs e)
        {
            // A visible editor means an edit is already open; returning stops a second tap from
            // adding a second Save/Cancel pair.
            if (AssistantNameTB.IsVisible)
            {
                return;
            }

            // The text box starts empty rather than holding "Not specified" when no name is
            // stored.
            AssistantNameTB.Text = AssistantNameLK.Text != NotSpecified ? AssistantNameLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { AssistantNameTB },
                                               new List<View> { AssistantNameLK });

            // The Save and Cancel buttons go in one container so that a single Remove call takes
            // both off the page.
            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            // The parent layout is captured by both lambdas below, so they remove exactly the
            // container added here.
            var ParentView = AssistantNameLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            AssistantNameTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                // Cancel only restores the controls. Nothing is written, and the label keeps its
                // old text.
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(
                    new List<View> { AssistantNameLK },
                    new List<View> { AssistantNameTB });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                // An empty entry is shown as the placeholder and stored as null below, so label
                // and database agree.
                AssistantNameLK.Text = AssistantNameTB.Text.IsStringEmpty() ? NotSpecified : AssistantNameTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    // A stub entity with only the key and one column set; attaching it and
                    // flagging that single property makes SaveChanges send an UPDATE of that
                    // column alone, without reading the row first.
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        AssistantName = AssistantNameTB.Text.IsStringEmpty() ? null : AssistantNameTB.Text
                    };

                    // Attach tracks the stub as Unchanged. Without the IsModified line below,
                    // SaveChanges would write nothing.
                    db.Operations.Attach(operation);

                    db.Entry(operation).Property(x => x.AssistantName).IsModified = true;

                    // If no row has this OperationId, EF Core finds zero affected rows and throws
                    // DbUpdateConcurrencyException.
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(
                  new List<View> { AssistantNameLK },
                  new List<View> { AssistantNameTB });
            };

        }
        private void AnesthetistName_Clicked(object sender, EventArgs e)
        {

            if (AnesthetistNameTB.IsVisible)
            {
                return;
            }

            // Works the same way as the assistant name editor, calling IsStringEmpty in static
            // form instead of as an extension.
            AnesthetistNameTB.Text = AnesthetistNameLK.Text != NotSpecified ? AnesthetistNameLK.Text : null;

            CommonTasks.ShowHideListOfControls(new List<View> { AnesthetistNameTB },
                                               new List<View> { AnesthetistNameLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = AnesthetistNameLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            AnesthetistNameTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(
                   new List<View> { AnesthetistNameLK },
                   new List<View> { AnesthetistNameTB });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                AnesthetistNameLK.Text = StringServices.IsStringEmpty(AnesthetistNameTB.Text) ? NotSpecified : AnesthetistNameTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        AnesthetistName = StringServices.IsStringEmpty(AnesthetistNameTB.Text) ? null : AnesthetistNameTB.Text
                    };

                    db.Operations.Attach(operation);

                    db.Entry(operation).Property(x => x.AnesthetistName).IsModified = true;

                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(
                   new List<View> { AnesthetistNameLK },
                   new List<View> { AnesthetistNameTB });
            };
        }
        private void Diagnosis_Clicked(object sender, EventArgs e)
        {

            if (DiagnosisTB.IsVisible)
            {
                return;
            }

            // Diagnosis is required, so the label never holds the placeholder and its text is
            // copied as is.
            DiagnosisTB.Text = DiagnosisLK.Text;

            CommonTasks.ShowHideListOfControls(new List<View> { DiagnosisTB },
                                               new List<View> { DiagnosisLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = DiagnosisLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            DiagnosisTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                 // Cancel also hides the validation error and AddDiagnosisBtn, so a later edit
                 // starts without a stale error.
                 CommonTasks.ShowHideListOfControls(
                    new List<View> { DiagnosisLK },
                    new List<View> { DiagnosisTB, DiagnosisError, AddDiagnosisBtn });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // Empty input shows the error and returns before the button container is removed.
                // The editor and the buttons stay open, and nothing is saved.
                DiagnosisError.IsVisible = DiagnosisTB.Text.IsStringEmpty();

                if (DiagnosisError.IsVisible)
                {
                    return;
                }

                ParentView.Children.Remove(mainContainerLayout);

                DiagnosisLK.Text = DiagnosisTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        Dignosis = DiagnosisTB.Text
                    };

                    db.Operations.Attach(operation);

                    // The model property is named Dignosis; the column flagged here must match the
                    // one set in the stub above.
                    db.Entry(operation).Property(x => x.Dignosis).IsModified = true;

                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(
                    new List<View> { DiagnosisLK },
                    new List<View> { DiagnosisTB, DiagnosisError, AddDiagnosisBtn });
            };
        }
        private void DiagnosisTB_TextChanged(object sender, EventArgs e)
        {
        }
        private async void AddDiagnosisBtn_Click(object sender, EventArgs e)
        {
        }


        private void OperationName_Clicked(object sender, EventArgs e)
        {

            if (OperationNameTB.IsVisible)
            {
                return;
            }

            // Operation name is required like the diagnosis and uses the same validate-then-save
            // flow.
            OperationNameTB.Text = OperationNameLK.Text;

            CommonTasks.ShowHideListOfControls(new List<View> { OperationNameTB },
                                               new List<View> { OperationNameLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();
            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = OperationNameLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            OperationNameTB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(
                    new List<View> { OperationNameLK },
                    new List<View> { OperationNameTB, OperationNameError, AddOperationNameBtn });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                // An empty name keeps the editor open with the error visible, and nothing is
                // written.
                OperationNameError.IsVisible = OperationNameTB.Text.IsStringEmpty();

                if (OperationNameError.IsVisible)
                {
                    return;
                }

                ParentView.Children.Remove(mainContainerLayout);

                OperationNameLK.Text = OperationNameTB.Text;

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        OperationName = OperationNameTB.Text
                    };

                    db.Operations.Attach(operation);
                    db.Entry(operation).Property(x => x.OperationName).IsModified = true;
                    db.SaveChanges();
                }

                CommonTasks.ShowHideListOfControls(
                    new List<View> { OperationNameLK },
                    new List<View> { OperationNameTB, OperationNameError, AddOperationNameBtn });
            };
        }
        private void OperationNameTB_TextChanged(object sender, EventArgs e)
        {
        }
        private async void AddOperationNameBtn_Click(object sender, EventArgs e)
        {
        }


        private void OperationDate_Clicked(object sender, EventArgs e)
        {

            if (OperationDateDP.IsVisible)
            {
                return;
            }

            // The editor is filled from the stored DateTime, not by parsing the label, so the
            // label's display format never has to round-trip.
            using (DoctorDatabaseContext db = new DoctorDatabaseContext())
            {
                var date = db.Operations.Where(x => x.Id == OperationId).Select(x => x.OperationDate).First();
                // The date and time pickers each take one part: for example, 14:30 on 5 March
                // gives Date 5 March 00:00 and Time 14:30.
                OperationDateDP.Date = date.Date;
                OperationTimeDP.Time = date.TimeOfDay;
            }

            CommonTasks.ShowHideListOfControls(
                        new List<View> { OperationDateDP, OperationTimeDP },
                        new List<View> { OperationDateLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();

            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = OperationDateLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(
                    new List<View> { OperationDateLK },
                    new List<View> { OperationDateDP, OperationTimeDP });
            };

            // Unlike the text editors, there is no validation here, because the pickers always
            // hold some date and time.
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        OperationDate = OperationDateDP.Date + OperationTimeDP.Time
                    };

                    db.Operations.Attach(operation);

                    db.Entry(operation).Property(x => x.OperationDate).IsModified = true;

                    db.SaveChanges();

                    // The invariant culture fixes the AM/PM marker. For example, 14:30 is
                    // formatted as "02:30 PM" after the configured date format.
                    OperationDateLK.Text = operation.OperationDate.ToString(ApplicationProperties.DateFormat() + " hh:mm tt",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                CommonTasks.ShowHideListOfControls(
                    new List<View> { OperationDateLK },
                    new List<View> { OperationDateDP, OperationTimeDP });
            };
        }
        private void SurgeryType_Clicked(object sender, EventArgs e)
        {

            if (SurgeryTypeCB.IsVisible)
            {
                return;
            }

            // Picking by item text selects the matching entry; the placeholder instead clears the
            // selection with -1.
            if (SurgeryTypeLK.Text != NotSpecified)
            {
                SurgeryTypeCB.SelectedItem = SurgeryTypeLK.Text;
            }
            else
            {
                SurgeryTypeCB.SelectedIndex = -1;
            }

            CommonTasks.ShowHideListOfControls(new List<View> { SurgeryTypeCB },
                                               new List<View> { SurgeryTypeLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();

            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = SurgeryTypeLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            SurgeryTypeCB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryTypeLK },
                                               new List<View> { SurgeryTypeCB });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        SurgeryType = (SurgeryTypeCB.SelectedIndex == -1 || SurgeryTypeCB.SelectedIndex == 0) ? null :
                        (bool?)(SurgeryTypeCB.SelectedIndex == 1 ? false : true)
                    };

                    db.Operations.Attach(operation);

                    db.Entry(operation).Property(x => x.SurgeryType).IsModified = true;

                    db.SaveChanges();

                    // The label is rebuilt from the stored value, not from the selection: null
                    // shows the placeholder, false shows item 1 and true shows item 2. Selecting
                    // index 0 therefore shows "Not specified".
                    SurgeryTypeLK.Text = operation.SurgeryType == null ? NotSpecified : SurgeryTypeCB.Items[operation.SurgeryType == true ? 2 : 1];
                }

                CommonTasks.ShowHideListOfControls(new List<View> { SurgeryTypeLK },
                                               new List<View> { SurgeryTypeCB });
            };
        }
        private void SurgerySite_Clicked(object sender, EventArgs e)
        {

            if (SurgerySiteCB.IsVisible)
            {
                return;
            }

            // Same placeholder check as the surgery type editor: a stored site selects its item,
            // otherwise nothing is selected.
            if (SurgerySiteLK.Text != NotSpecified)
            {
                SurgerySiteCB.SelectedItem = SurgerySiteLK.Text;
            }
            else
            {
                SurgerySiteCB.SelectedIndex = -1;
            }

            CommonTasks.ShowHideListOfControls(new List<View> { SurgerySiteCB },
                                               new List<View> { SurgerySiteLK });

            StackLayout mainContainerLayout = CommonTasks.ContainerStackLayout();

            Button saveBtn = CommonTasks.SaveButtonView();

            Button cancelBtn = CommonTasks.CancelButtonView();

            mainContainerLayout.Children.Add(saveBtn);
            mainContainerLayout.Children.Add(cancelBtn);

            var ParentView = SurgerySiteLK.Parent as StackLayout;
            ParentView.Children.Add(mainContainerLayout);

            SurgerySiteCB.Focus();

            cancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                CommonTasks.ShowHideListOfControls(new List<View> { SurgerySiteLK },
                                               new List<View> { SurgerySiteCB });
            };
            saveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(mainContainerLayout);

                using (DoctorDatabaseContext db = new DoctorDatabaseContext())
                {
                    Operations operation = new Operations
                    {
                        Id = OperationId,
                        SurgerySite = (SurgerySiteCB.SelectedIndex == -1 || SurgerySiteCB.SelectedIndex == 0) ? null :
                        ((short?)(SurgerySiteCB.SelectedIndex - 1))
                    };

                    db.Operations.Attach(operation);

                    db.Entry(operation).Property(x => x.SurgerySite).IsModified = true;

                    db.SaveChanges();

                    // Adds the one back to find the label. For example, stored 2 shows item 3, the
                    // same item that was selected.
                    SurgerySiteLK.Text = operation.SurgerySite == null ? NotSpecified : SurgerySiteCB.Items[operation.SurgerySite.Value + 1];
                }

                CommonTasks.ShowHideListOfControls(new List<View> { SurgerySiteLK },
                                               new List<View> { SurgerySiteCB });
            };
        }
    }
}
