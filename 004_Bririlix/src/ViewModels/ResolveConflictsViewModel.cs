/*
 * Walks the user through pending planogram selections, one page for each selection not yet
 * accepted, where each can be accepted or rejected, or all can be accepted at once. LoadContent
 * sets the labels and calls LoadSelections, which shows the first unaccepted selection. Every
 * command then changes currentPage or a selection and calls GetNextConflict, which rebuilds the
 * unaccepted list and refreshes the shown conflict, page text and arrow and product flags.
 * pogModified is set by accept, reject and accept-all, and tells Exit whether to reset pricing on
 * ManagePlanogramViewModel before switching back to it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public class UpdateRequest
    {
        public int softwareType { get; set; }
        public string tag { get; set; }
        public string version { get; set; }
    }

    public class UpdateResponse
    {
        public string downloadUrl { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }

    public partial class ResolveConflictsViewModel : ObservableObject, iViewModel
    {
        [ObservableProperty]
        private bool leftVisibility;
        [ObservableProperty]
        private bool rightVisibility;
        [ObservableProperty]
        private bool leftProductUnavailable;
        [ObservableProperty]
        private bool rightProductUnavailable;
        [ObservableProperty]
        private string paginationText;
        [ObservableProperty]
        private string selectionText;
        [ObservableProperty]
        private string currentText;
        [ObservableProperty]
        private string pendingText;
        [ObservableProperty]
        private string noProductText;
        [ObservableProperty]
        private string acceptText;
        [ObservableProperty]
        private string acceptAllText;
        [ObservableProperty]
        private string rejectText;
        [ObservableProperty]
        private string cancelText;
        [ObservableProperty]
        private List<SelectionModel> selections;
        [ObservableProperty]
        private SelectionModel currentConflict;
        /// <summary>
        /// Zero-based index into the unaccepted list as it is rebuilt on each move, so the same
        /// index can point at a different selection once one is accepted.
        /// </summary>
        private int currentPage;
        private int currentPageNumber;
        private int totalPages;

        public ICommand LeftCommand { get; private set; }
        public ICommand RightCommand { get; private set; }
        public ICommand AcceptCommand { get; private set; }
        public ICommand RejectCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand AcceptAllCommand { get; private set; }

        private bool pogModified;
        private iLanguageService languageService;
        private ManagePlanogramViewModel managePlanogramVM;

        public ResolveConflictsViewModel(iLanguageService languageService)
        {
            this.languageService = languageService;

            LeftCommand = new RelayCommand(() => Left());
            RightCommand = new RelayCommand(() => Right());
            AcceptCommand = new RelayCommand(() => Accept());
            RejectCommand = new RelayCommand(() => Reject());
            CancelCommand = new RelayCommand(() => Exit());
            AcceptAllCommand = new RelayCommand(() => AcceptAll());
        }

        public void LoadContent()
        {
            SelectionText = "Selection";
            CurrentText = "Current";
            PendingText = "Pending";
            NoProductText = "No product in selection";
            AcceptText = "Accept";
            AcceptAllText = "Accept All";
            RejectText = "Reject";
            CancelText = languageService.GetValue(LanguageEntry.CANCEL, false);
            // Cleared on each load so that leaving without any change skips the pricing reset in
            // Exit.
            pogModified = false;
            LoadSelections();
        }

        public void UnloadContent()
        {
        }

        private void Left()
        {
            // Clamped at zero here, while Right has no upper bound because GetNextConflict clamps
            // the index to the last page.
            if (currentPage > 0)
            {
                currentPage--;
            }

            GetNextConflict();
        }

        private void Right()
        {
            currentPage++;
            GetNextConflict();
        }

        private void Accept()
        {
            pogModified = true;
            // The shown conflict is matched with ==, and GetNextConflict then rebuilds the list,
            // so if Accept marks it Accepted it drops out and the same index shows the next one.
            Selections.Where(x => x == CurrentConflict).ToList().ForEach(x => x.Accept());
            GetNextConflict();
        }

        private void Reject()
        {
            pogModified = true;
            Selections.Where(x => x == CurrentConflict).ToList().ForEach(x => x.Reject());
            GetNextConflict();
        }

        private void Exit()
        {
            // Resolved from the application's service container each time the view is left.
            managePlanogramVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();
            if (pogModified)
                managePlanogramVM.ResetUCBPricing(false, true);
            this.ChangeView(managePlanogramVM);
        }

        private void AcceptAll()
        {
            pogModified = true;
            // Saves every selection in the list, not only the one being shown, before leaving the
            // view.
            Selections.SavePlanogramChanges();
            Exit();
        }

        private void GetNextConflict()
        {
            var unacceptedSelections = Selections.Where(x => !x.Accepted).ToList();

            if (unacceptedSelections.Any())
            {
                // With 3 unaccepted selections, page 1 shows the second and keeps the right arrow;
                // page 2, or an overshoot such as 5, goes to the else branch, which clamps to
                // index 2 and hides the right arrow.
                if (currentPage < unacceptedSelections.Count() - 1)
                {
                    CurrentConflict = unacceptedSelections.Skip(currentPage).Take(1).FirstOrDefault();
                    RightVisibility = true;
                }
                else
                {
                    currentPage = unacceptedSelections.Count - 1;
                    CurrentConflict = unacceptedSelections.LastOrDefault();
                    RightVisibility = false;
                }

                // Called before the product flags below read CurrentSelection and
                // PendingSelection.
                CurrentConflict.Fillable();
                currentPageNumber = currentPage + 1;
                totalPages = unacceptedSelections.Count();
                PaginationText = $"PAGE {currentPageNumber} OF {totalPages}";
                LeftVisibility = currentPage > 0;
                LeftProductUnavailable = CurrentConflict.CurrentSelection == null;
                // The pending side counts as having no product when its ProductCode is null or
                // empty, while the current side checks only for a null selection.
                RightProductUnavailable = string.IsNullOrEmpty(CurrentConflict.PendingSelection.ProductCode);
            }
            else
            {
                // Once nothing unaccepted remains, the changes are saved and the view is left
                // without further input.
                AcceptAll();
            }
        }

        private void LoadSelections()
        {
            // If the list has no unaccepted selections, none of the page state below is set and no
            // conflict is shown.
            Selections = PlanogramExtension.GetPendingSelections(languageService);
            var unacceptedSelections = Selections.Where(x => !x.Accepted).ToList();

            if (unacceptedSelections.Any())
            {
                currentPage = 0;
                currentPageNumber = 1;
                totalPages = unacceptedSelections.Count;
                PaginationText = $"PAGE {currentPageNumber} OF {totalPages}";
                CurrentConflict = unacceptedSelections.FirstOrDefault();
                CurrentConflict.Fillable();
                LeftVisibility = false;
                // The right arrow is shown only when there is a second page to move to.
                RightVisibility = unacceptedSelections.Count > 1;
                LeftProductUnavailable = CurrentConflict.CurrentSelection == null;
                RightProductUnavailable = string.IsNullOrEmpty(CurrentConflict.PendingSelection.ProductCode);
            }
        }
    }
}
