/*
 * Provides inline editors for the fields of one visit record (VisitId) on the visits page: visit
 * date, treatment text, the free and review flags, cost and referral. Each click handler follows
 * the same pattern. It returns if its editor is already showing, seeds the editor from the label
 * (the date comes from the database), swaps the label for the editor through
 * CommonTasks.ShowHideListOfControls, and appends a new Save/Cancel container to a parent layout.
 * Cancel removes that container and swaps back. Save removes it, writes only the one column for
 * VisitId through a new DoctorDatabaseContext, updates the label and swaps back. The label text
 * carries the value between openings, with NotSpecified marking an unset value.
 */
using DrareTor.Database;
using DrareTor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace DrareTor.Pages
{
    public partial class VisitsPage : ContentPage
    {
        
        #region Page Actions
        /// <summary>
        /// Opens the date picker editor. The visibility check stops a second click from adding a
        /// second Save/Cancel container while one is already open.
        /// </summary>
        private void VisitDate_Clicked(object sender, EventArgs e)
        {
            if (VisitDateDP.IsVisible == true) return;

            using (var db = new DoctorDatabaseContext())
            {

                // Seeds the picker from the stored visit rather than from the label text, keeping
                // only the date part. First throws if no row has VisitId.
                VisitDateDP.Date = db.Visitors.Where(x => x.Id == VisitId).Select(x => x.DateOfVisiting).First().Date;
            }
            CommonTasks.ShowHideListOfControls(new List<View> { VisitDateDP}, new List<View> { VisitDateLK});
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            // Both button handlers remove the container from this layout by reference, so the
            // label must sit directly in a StackLayout.
            StackLayout ParentView = VisitDateLK.Parent as StackLayout;
            ParentView.Children.Add(container);
            // The lambdas capture this opening's container and ParentView, so each button pair
            // cleans up only the container it was created with.
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(container); 
                CommonTasks.ShowHideListOfControls(new List<View> { VisitDateLK }, new List<View> { VisitDateDP}); 

            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(container);

                using (var db = new DoctorDatabaseContext())
                {

                    // A stub entity holding only the key and the new value is attached, and only
                    // DateOfVisiting is marked modified. SaveChanges therefore updates that single
                    // column and leaves the stub's default-valued properties out of the UPDATE.
                    Visitors Visitor = new Visitors() { Id = VisitId, DateOfVisiting = VisitDateDP.Date };
                    db.Visitors.Attach(Visitor);

                    db.Entry(Visitor).Property(x => x.DateOfVisiting).IsModified = true;

                    db.SaveChanges();
                    // The label shows the date in ApplicationProperties.DateFormat() followed by
                    // the weekday name from the "dddd" specifier.
                    VisitDateLK.Text = Visitor.DateOfVisiting.Date.ToString(ApplicationProperties.DateFormat() + " dddd");
                }


               
                CommonTasks.ShowHideListOfControls(new List<View> { VisitDateLK }, new List<View> { VisitDateDP });



            };
        }
        #region Treatments
        private void Treatment_Clicked(object sender, EventArgs e)
        {
            // The column to update is the string form of the tapped Frame's BindingContext. It is
            // spliced into the SQL text on Save, so it must match a Visitors column name.
            string PropertyName = ((sender as Frame).BindingContext).ToString();
            // Unlike the other editors, the Save/Cancel container goes into the tapped Frame's own
            // content stack.
            StackLayout ParentView = (sender as Frame).Content as StackLayout;

            if (TreatmentTB.IsVisible == true) return;

            // The NotSpecified placeholder is not copied into the editor, so an unset treatment
            // opens as null text.
            TreatmentTB.Text = TreatmentLK.Text != NotSpecified ? TreatmentLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View> { TreatmentTB}, new List<View> { TreatmentLK});
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            ParentView.Children.Add(container);
            TreatmentTB.Focus();
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                // Cancel also hides AddTreatmentBtn along with the editor.
                ParentView.Children.Remove(container); CommonTasks.ShowHideListOfControls(new List<View> { TreatmentLK }, new List<View> { TreatmentTB, AddTreatmentBtn });
            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(container);
                // The label is updated before the database write. Empty text, as judged by
                // IsStringEmpty, shows NotSpecified.
                TreatmentLK.Text = TreatmentTB.Text.IsStringEmpty() ? NotSpecified : TreatmentTB.Text;
                using (var db = new DoctorDatabaseContext())
                {
                    // For empty text the SQL gets the literal null and the extra argument is
                    // ignored. Otherwise {0} is the placeholder that ExecuteSqlCommand binds to
                    // the editor text as a parameter. For example, VisitId 7 with text gives
                    // "update Visitors set <column>={0} where Id=7".
                    db.Database.ExecuteSqlCommand("update Visitors set " + PropertyName + "=" +
                            (TreatmentTB.Text.IsStringEmpty() ? "null" : "{0}") + " where Id=" + VisitId.ToString(), TreatmentTB.Text ?? string.Empty);

                }
               

                CommonTasks.ShowHideListOfControls(new List<View> { TreatmentLK }, new List<View> { TreatmentTB, AddTreatmentBtn });



            };
        }
        /// <summary>
        /// Finds the line currently being typed and moves the drug autocomplete stack by changing
        /// its top margin. The more lines there are, the smaller the upward shift. Suggestions are
        /// cleared and hidden when the current line is empty.
        /// </summary>
        private void TreatmentTB_TextChanged(object sender, EventArgs e)
        {
            var LastString = string.Empty;
            // With no newline the whole text is the current line. The text is null when the
            // editor is reopened on an unset treatment.
            if ((TreatmentTB.Text ?? "").IndexOf("\n") == -1)
            {
                LastString = TreatmentTB.Text;
                AutoCompleteForDrugStack.Margin = new Thickness(0, -70, 0, 0);
            }
            else
            {
                
                // Only the text after the last newline counts. "A\nB" gives two lines and a -35
                // margin with "B" as the current line. "A\n" ends in an empty element, so the
                // current line is empty.
                string[] Lines = TreatmentTB.Text.Split('\n');
                LastString = Lines.Last();
                if (Lines.Count() == 1) { AutoCompleteForDrugStack.Margin = new Thickness(0, -60, 0, 0); }
                else if (Lines.Count() == 2) { AutoCompleteForDrugStack.Margin = new Thickness(0, -35, 0, 0); }
                else if (Lines.Count() == 3) { AutoCompleteForDrugStack.Margin = new Thickness(0, -25, 0, 0); }
                else { AutoCompleteForDrugStack.Margin = new Thickness(0, -15, 0, 0); }

            }

            // Only the empty case is handled here. This handler never fills or shows suggestions.
            if (LastString.IsStringEmpty())
            {
                AddTreatmentBtn.IsVisible = false;
                AutoCompleteForDrugStack.Children.Clear();
                AutoCompleteForDrugStack.IsVisible = false;
            }
            

        }
        /// <summary>
        /// Runs when a suggestion Label is clicked. It replaces the current (last) line with the
        /// label text and appends a newline so typing continues on a fresh line. For example,
        /// "Aspirin\nPar" with label "Paracetamol" becomes "Aspirin\nParacetamol\n". The editor
        /// text must not be null here, because IndexOf would throw.
        /// </summary>
        private void AddDrugToTB(object sender, EventArgs e)
        {
            if (TreatmentTB.Text.IndexOf('\n') == -1)
            {
                // With no newline the whole text is the current line, so it is replaced entirely.
                TreatmentTB.Text = (sender as Label).Text + "\n";
            }
            else
            {
                var linesList = TreatmentTB.Text.Split('\n');
                linesList[linesList.Length - 1] = ((sender as Label).Text);
                
                TreatmentTB.Text = (string.Join("\n", linesList))+ "\n";
            }
            AutoCompleteForDrugStack.Children.Clear();
            TreatmentTB.Focus();
        }

        /// <summary>
        /// While the editor has focus the suggestion stack is pulled up 40 units. TextChanged then
        /// adjusts this by line count.
        /// </summary>
        private void TreatmentTB_Focused(object sender, FocusEventArgs e)
        {
            
            AutoCompleteForDrugStack.Margin = new Thickness(0, -40, 0, 0);

        }
        /// <summary>
        /// Losing focus hides the suggestions and resets their margin.
        /// </summary>
        private void TreatmentTB_Unfocused(object sender, FocusEventArgs e)
        {
            AutoCompleteForDrugStack.IsVisible = false;
            AutoCompleteForDrugStack.Margin = new Thickness(0, 0, 0, 0);
        }
        private async void AddDrugToDataBase_Click(object sender, EventArgs e)
        {
            

        }
        /// <summary>
        /// Returns the text after the last newline, or the whole text if there is none. Text ending
        /// in a newline gives an empty string. Null text throws at IndexOf.
        /// </summary>
        private string GetLastString(string Text)
        {
            string LastString = string.Empty;
            if (Text.IndexOf("\n") == -1)
            {
                LastString = Text;
            }
            else
            {
                LastString = Text.Split('\n').Last();
            }
            return LastString;
        }
        #endregion
        #region IsVisitFree
        /// <summary>
        /// Seeds the checkbox from the label: only "Yes" checks it, and NotSpecified or any other
        /// text leaves it unchecked.
        /// </summary>
        private void VisitFree_Clicked(object sender, EventArgs e)
        {
            if (VisitFreeCB.IsVisible == true) return;

            if (VisitFreeLK.Text == NotSpecified)
            {
                VisitFreeCB.IsChecked = false;
            }
            else
            {
                VisitFreeCB.IsChecked = VisitFreeLK.Text == "Yes" ? true : false;
            }
            CommonTasks.ShowHideListOfControls(new List<View> { VisitFreeCB}, new List<View> { VisitFreeLK});
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            StackLayout ParentView = VisitFreeLK.Parent as StackLayout;
            ParentView.Children.Add(container);
            VisitFreeCB.Focus();
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(container); CommonTasks.ShowHideListOfControls(new List<View> { VisitFreeLK }, new List<View> { VisitFreeCB});
            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(container);
                using (var db = new DoctorDatabaseContext())
                {
                    // IsChecked is always true or false, so saving never stores null. Once saved,
                    // the label shows "Yes" or "No" and not NotSpecified.
                    Visitors Visitor = new Visitors() { Id = VisitId, IsVisitFree = VisitFreeCB.IsChecked };
                    db.Visitors.Attach(Visitor);

                    db.Entry(Visitor).Property(x => x.IsVisitFree).IsModified = true;

                    db.SaveChanges();
                    VisitFreeLK.Text = Visitor.IsVisitFree.Value ? "Yes" : "No";
                }
                CommonTasks.ShowHideListOfControls(new List<View> { VisitFreeLK }, new List<View> { VisitFreeCB });


            };
        }
        #endregion
        #region IsVisitReview
        /// <summary>
        /// Follows the same label-to-checkbox pattern as the free-visit editor, for the
        /// IsVisitReview column.
        /// </summary>
        private void VisitReview_Clicked(object sender, EventArgs e)
        {
            if (VisitReviewCB.IsVisible == true) return;

            if (VisitReviewLK.Text == NotSpecified)
            {
                VisitReviewCB.IsChecked = false;
            }
            else
            {
                VisitReviewCB.IsChecked = VisitReviewLK.Text == "Yes" ? true : false;
            }
            CommonTasks.ShowHideListOfControls(new List<View> { VisitReviewCB}, new List<View> { VisitReviewLK});
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            StackLayout ParentView = VisitReviewLK.Parent as StackLayout;
            ParentView.Children.Add(container);
            VisitReviewCB.Focus();
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                ParentView.Children.Remove(container); CommonTasks.ShowHideListOfControls(new List<View> { VisitReviewLK }, new List<View> { VisitReviewCB});
            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                ParentView.Children.Remove(container);
                using (var db = new DoctorDatabaseContext())
                {
                    // As with IsVisitFree, only IsVisitReview is marked modified, and the saved
                    // value is always true or false.
                    Visitors Visitor = new Visitors() { Id = VisitId, IsVisitReview = VisitReviewCB.IsChecked };
                    db.Visitors.Attach(Visitor);

                    db.Entry(Visitor).Property(x => x.IsVisitReview).IsModified = true;

                    db.SaveChanges();
                    VisitReviewLK.Text = Visitor.IsVisitReview.Value ? "Yes" : "No";
                }
                CommonTasks.ShowHideListOfControls(new List<View> { VisitReviewLK }, new List<View> { VisitReviewCB});


            };
        }
        #endregion
        #region Cost

        /// <summary>
        /// Opens the cost text editor, seeded from the label unless it shows NotSpecified.
        /// </summary>
        private void Cost_Clicked(object sender, EventArgs e)
        {
            if (CostTB.IsVisible == true) return;

            CostTB.Text = CostLK.Text != NotSpecified ? CostLK.Text : null;
            CommonTasks.ShowHideListOfControls(new List<View> { CostTB}, new List<View> { CostLK});
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            // The container goes into the label's grandparent layout, one level higher than the
            // other editors use.
            StackLayout ParentView = CostLK.Parent.Parent as StackLayout;
            ParentView.Children.Add(container);
            CostTB.Focus();
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                // Cancel also hides any error label left over from a rejected save.
                ParentView.Children.Remove(container); CommonTasks.ShowHideListOfControls(new List<View> { CostLK }, new List<View> { CostTB, CostError});
            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {
                double cost = 0;
                // Empty text is accepted and clears the cost. Non-empty text must parse as a
                // double under the current culture. For example, "12.5" saves 12.5, while "abc"
                // shows CostError and leaves the editor and buttons open.
                if (!CostTB.Text.IsStringEmpty() && !double.TryParse(CostTB.Text, out cost))
                {
                    CostError.IsVisible = true;
                    return;
                }
                ParentView.Children.Remove(container);
                // The label shows the text as typed, not the parsed number reformatted.
                CostLK.Text = CostTB.Text.IsStringEmpty() ? NotSpecified : CostTB.Text;
                using (var db = new DoctorDatabaseContext())
                {
                    // cost stays 0 when the text is empty but is not used then. Null is stored
                    // instead.
                    Visitors Visitor = new Visitors() { Id = VisitId, Cost = CostTB.Text.IsStringEmpty() ? null : (double?)(cost) };
                    db.Visitors.Attach(Visitor);

                    db.Entry(Visitor).Property(x => x.Cost).IsModified = true;

                    db.SaveChanges();

                }
                CommonTasks.ShowHideListOfControls(new List<View> { CostLK }, new List<View> { CostTB, CostError });


            };
        }
        #endregion
        #region ReferredFrom
        /// <summary>
        /// Opens the referral editor, a picker plus an optional detail text box. Picker index 1
        /// stands for "No" and index 2 for "Yes". The detail text is folded into the stored string
        /// as "Yes - detail".
        /// </summary>
        private void ReferredFrom_Clicked(object sender, EventArgs e)
        {
            if (ReferredFromCB.IsVisible == true) return;




            var viewlist = new List<View> { ReferredFromCB };
            if (ReferredFromLK.Text != NotSpecified)
            {
                if (ReferredFromLK.Text == "No")
                {
                    ReferredFromCB.SelectedIndex = 1;
                    ReferredFromTB.Text = null;
                  
                }
                else
                {
                    ReferredFromCB.SelectedIndex = 2;
                    // Recovers the detail by stripping the "Yes - " prefix: "Yes - clinic" gives
                    // "clinic", and a bare "Yes" gives an empty box.
                    ReferredFromTB.Text = ReferredFromLK.Text == "Yes" ? "" : ReferredFromLK.Text.Replace("Yes - ", "");
                    // The detail box is shown at opening only when the label holds a "Yes" value.
                    viewlist.Add(ReferredFromTB);
                    
                }
            }
           
            CommonTasks.ShowHideListOfControls(viewlist, new List<View> { ReferredFromLK});
            ReferredFromCB.Focus();
            StackLayout container = CommonTasks.ContainerStackLayout();
            Button SaveBtn = CommonTasks.SaveButtonView();
            Button CancelBtn = CommonTasks.CancelButtonView();
            container.Children.Add(SaveBtn);
            container.Children.Add(CancelBtn);
            StackLayout ParentView = ReferredFromLK.Parent as StackLayout;
            ParentView.Children.Add(container);
            CancelBtn.Clicked += (senderCancelBtn, eCancelBtn) =>
            {
                // Cancel hides both the picker and the detail box, whichever of them was shown.
                ParentView.Children.Remove(container); CommonTasks.ShowHideListOfControls(new List<View> { ReferredFromLK }, new List<View> { ReferredFromCB, ReferredFromTB });
            };
            SaveBtn.Clicked += (senderSaveBtn, eSaveBtn) =>
            {

                
                ParentView.Children.Remove(container);
                using (var db = new DoctorDatabaseContext())
                {
                    // Index 0 or no selection (-1) stores null. Index 2 stores "Yes", plus " - "
                    // and the detail when it is not empty. Any other positive index stores "No".
                    // For example, index 2 with "clinic" stores "Yes - clinic".
                    Visitors Visitor = new Visitors() {
                        Id = VisitId,
                        ReferredFrom = ReferredFromCB.SelectedIndex > 0 ? ( ReferredFromCB.SelectedIndex == 2 ? ("Yes" + (ReferredFromTB.Text.IsStringEmpty() ? "": " - "+ReferredFromTB.Text )): "No") : null
                    };
                    db.Visitors.Attach(Visitor);

                    db.Entry(Visitor).Property(x => x.ReferredFrom).IsModified = true;

                    db.SaveChanges();

                    // Null shows NotSpecified. Other values are shown as stored, except one fixed
                    // string, which is replaced by the picker's second item.
                    ReferredFromLK.Text = Visitor.ReferredFrom != null? (Visitor.ReferredFrom == "$$$" ? ReferredFromCB.Items[1]:Visitor.ReferredFrom): NotSpecified;
                }


                CommonTasks.ShowHideListOfControls(new List<View> { ReferredFromLK }, new List<View> { ReferredFromCB, ReferredFromTB });


            };
        }
        #endregion
        #endregion
    }

}
