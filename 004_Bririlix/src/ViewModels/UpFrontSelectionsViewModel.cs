/*
 * Holds view-model state for a screen of up-front selection groups, using the MVVM toolkit's
 * source-generated observable properties and relay commands. UpFrontSelectionsViewModel starts
 * with five disabled groups and exposes commands bound to its private handlers. Each
 * UpFrontSelectionGroup owns a list of SelectionPosition items. AddToList and RemoveFromList
 * change that list and then recompute every item's line and column position through
 * AdjustPositions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Windows.Input;
using Bririlix.Configuration;

namespace Bririlix.ViewModels
{
    public partial class UpFrontSelectionsViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// The toolkit generates a public SelectionGroups property from this field, which raises a
        /// change notification when the list is replaced.
        /// </summary>
        [ObservableProperty]
        private List<UpFrontSelectionGroup> selectionGroups;

        public ICommand AddGroupCommand { get; private set; }
        public ICommand SaveChangesCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public UpFrontSelectionsViewModel() 
        { 
            AddGroupCommand = new RelayCommand(() => AddGroup());
            SaveChangesCommand = new RelayCommand(() => SaveChanges());
            CancelCommand = new RelayCommand(() => Cancel());

            // Five groups with ids 0 through 4, each starting disabled with an empty selection
            // list.
            SelectionGroups = new List<UpFrontSelectionGroup>
            {
                new UpFrontSelectionGroup(false, 0),
                new UpFrontSelectionGroup(false, 1),
                new UpFrontSelectionGroup(false, 2),
                new UpFrontSelectionGroup(false, 3),
                new UpFrontSelectionGroup(false, 4)
            };
        }

        public void LoadContent()
        {

        }

        public void UnloadContent()
        {

        }

        private void AddGroup()
        {

        }

        private void SaveChanges()
        {

        }

        private void Cancel()
        {

        }
    }

    public partial class UpFrontSelectionGroup : ObservableObject 
    {
        [ObservableProperty]
        private bool isEnabled;

        [ObservableProperty]
        private int groupId;

        [ObservableProperty]
        private List<SelectionPosition> selectionsAndPositions;

        public ICommand ModifyCommand { get; private set; }
        public ICommand RemoveCommand { get; private set; }

        public UpFrontSelectionGroup(bool enabled, int id)
        {
            ModifyCommand = new RelayCommand(() => Modify());
            RemoveCommand = new RelayCommand(() => Remove());
            IsEnabled = enabled;
            GroupId = id;
            // Starts with an empty list, which the add, remove and clear calls below rely on.
            SelectionsAndPositions = new List<SelectionPosition>();
        }

        private void Modify()
        {

        }
        
        /// <summary>
        /// Disables the group and empties its list but keeps its GroupId.
        /// </summary>
        private void Remove()
        {
            IsEnabled = false;
            SelectionsAndPositions.Clear();
        }

        public void AddToList(string selection)
        {
            SelectionsAndPositions.Add(new SelectionPosition(selection));

            // A lone item keeps the 0,0 position set by SelectionPosition's constructor. Positions
            // are only laid out once two or more items exist.
            if (SelectionsAndPositions.Count > 1)
            {
                AdjustPositions();
            }
        }

        public void RemoveFromList(string selection)
        {
            // RemoveAll drops every item with a matching id, so an id added twice goes in one
            // call. An unknown id leaves the list unchanged but still triggers a re-layout if
            // items remain.
            SelectionsAndPositions.RemoveAll(item => item.SelectionId == selection);

            // When exactly one item remains, AdjustPositions resets it to 0,0.
            if (SelectionsAndPositions.Count > 0)
            {
                AdjustPositions();
            }
        }

        private void AdjustPositions()
        {
            // Order comes from string.CompareTo on SelectionId, so the first and last items are
            // decided by that comparison, not by insertion order.
            SelectionsAndPositions.Sort((x, y) => x.SelectionId.CompareTo(y.SelectionId));

            SelectionsAndPositions.ForEach(x => x.LinePosition = 0);
            SelectionsAndPositions.ForEach(x => x.ColumnPosition = 0);

            if (SelectionsAndPositions.Count > 1)
            {
                SelectionsAndPositions.ForEach(x => x.LinePosition = 2);
                SelectionsAndPositions.ForEach(x => x.ColumnPosition = 0);

                // Update first and last
                SelectionsAndPositions[0].LinePosition = 1;
                SelectionsAndPositions[0].ColumnPosition = 1;

                SelectionsAndPositions[SelectionsAndPositions.Count - 1].LinePosition = 3;
                SelectionsAndPositions[SelectionsAndPositions.Count - 1].ColumnPosition = 1;
            }
        }
    }

    public partial class SelectionPosition : ObservableObject
    {
        [ObservableProperty]
        private int linePosition;

        [ObservableProperty]
        private int columnPosition;

        [ObservableProperty]
        private string selectionId;

        public SelectionPosition(string id)
        {
            LinePosition = 0;
            ColumnPosition = 0;
            // Assigns the backing field directly, so no change notification is raised for the id
            // during construction.
            selectionId = id;
        }
    }
}
