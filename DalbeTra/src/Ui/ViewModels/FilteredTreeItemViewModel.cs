/*
 * Keeps a tree in which AllChildren holds every child in source order and Children holds only the
 * visible subset, which is the collection the view shows. UpdateVisibility runs a recursive filter
 * pass that adds or removes children in Children while keeping their source order. It then counts
 * the visible nodes and auto-expands the whole tree when few are left. Expansion combines a user
 * flag and an auto flag, so a manual collapse clears both. DisplayName shows the visible and total
 * child counts and is refreshed by the filter pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DalbeTra.Ui.Helper;

namespace DalbeTra.Ui.ViewModels
{
    public abstract class FilteredTreeItemViewModel<TData> : BaseViewModel
    {
        private bool displayNodeCount = true;
        private bool isSelected;
        private bool isExpanded;
        /// <summary>
        /// Set only by the filter pass; the IsExpanded getter ORs it with the user flag.
        /// </summary>
        private bool isAutoExpanded;

        /// <summary>
        /// Visible subset in the same relative order as AllChildren; the filter pass inserts and
        /// removes entries here.
        /// </summary>
        public ObservableCollection<FilteredTreeItemViewModel<TData>> Children { get; } = new();

        /// <summary>
        /// Complete child set; filtering never removes anything from it.
        /// </summary>
        public List<FilteredTreeItemViewModel<TData>> AllChildren { get; } = new();

        public bool HasContextMenu => ContextMenuItems.Any();

        public bool DisplayNodeCount
        {
            get => displayNodeCount;

            set
            {
                if (DisplayNodeCount == value)
                    return;

                displayNodeCount = value;

                // Every child, hidden or not, receives the new value.
                foreach (var c in AllChildren)
                    c.DisplayNodeCount = value;

                UpdateNodeCount();
            }
        }

        public TData Data { get; set; }

        public virtual System.Windows.Media.ImageSource Icon => null;

        public string FullObjectName { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Example: with 3 of 10 children visible the result is "Tables (3 / 10)"; with no visible
        /// children it is just Name.
        /// </summary>
        public string DisplayName =>
            DisplayNodeCount && Children.Any()
                ? $"{Name} ({Children.Count} / {AllChildren.Count})"
                : Name;

        public bool IsExpanded
        {
            get => isExpanded || isAutoExpanded;
            set
            {
                // Compares the effective value before and after the change, so setting isExpanded
                // to true while auto-expanded raises no notification.
                var oldValue = IsExpanded;
                isExpanded = value;

                // A manual collapse also clears the auto flag, so the node stays collapsed until
                // the next filter pass sets it again.
                if (value == false)
                    isAutoExpanded = false;

                if (IsExpanded != oldValue)
                    NotifyPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get => isSelected;

            set
            {
                if (isSelected == value)
                    return;

                isSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
            }
        }

        private bool IsAutoExpanded
        {
            get => isAutoExpanded;

            set
            {
                var oldValue = IsExpanded;
                isAutoExpanded = value;

                if (IsExpanded != oldValue)
                    NotifyPropertyChanged(nameof(IsExpanded));
            }
        }

        public abstract IList<MenuItemViewModel> ContextMenuItems { get; }

        /// <summary>
        /// Filters the subtree under this node, then sets the auto-expand flag on every visible
        /// node from the size of the result.
        /// </summary>
        public void UpdateVisibility(Func<string, TData, bool> isVisible)
        {
            void Traverse(FilteredTreeItemViewModel<TData> node, Action<FilteredTreeItemViewModel<TData>> a)
            {
                // This node and its whole subtree are left out of both counting and
                // auto-expansion.
                if (node.Name == "<Cyratia Private>")
                    return; // ignore private schema

                a(node);

                foreach (var c in node.Children)
                    Traverse(c, a);
            };

            // Filtering must run first so the traversals below walk the updated Children.
            UpdateVisibilityImpl(isVisible);

            var visibleLeaves = 0;
            var visibleBranches = 0;

            // Counts this node and every node reachable through Children; a node that has entries
            // in AllChildren counts as a branch even when none of them is visible.
            Traverse(this, node =>
            {
                if (node.AllChildren.Count == 0)
                    visibleLeaves++;
                else
                    visibleBranches++;
            });

            // Example: 12 leaves and 4 branches expand everything, while 20 leaves clear the auto
            // flag everywhere; nodes the user expanded stay open because isExpanded is kept.
            var autoExpand = visibleLeaves < 20 && visibleBranches < 15;

            Traverse(this, node =>
            {
                node.IsAutoExpanded = autoExpand;
            });
        }

        /// <summary>
        /// Post-order recursion that returns true when this node matches or any descendant does, so
        /// the ancestors of a match stay visible.
        /// </summary>
        private bool UpdateVisibilityImpl(Func<string, TData, bool> isVisible)
        {
            var anyChildVisible = false;

            for (int i = 0; i < AllChildren.Count; i++)
            {
                var c = AllChildren[i];

                // Recursion runs for every child, hidden or not, so every level's Children is
                // brought in line with the filter.
                if (c.UpdateVisibilityImpl(isVisible))
                {
                    // child is visible
                    if (!Children.Contains(c))
                        Children.Insert(GetInsertPosition(i - 1), c);

                    anyChildVisible = true;
                }
                else
                {
                    // child is not visible
                    if (Children.Contains(c))
                        Children.Remove(c);
                }
            }

            // A node with a visible child is kept even if it fails the test itself; the test
            // receives FullObjectName when it is set, otherwise Name.
            if (anyChildVisible || isVisible(FullObjectName ?? Name, Data))
            {
                UpdateNodeCount();
                return true;
            }

            return false;
        }

        private void UpdateNodeCount()
        {
            NotifyDependentPropertyChanged(nameof(DisplayName));
        }

        /// <summary>
        /// Walks back through AllChildren until it finds a child already in Children and returns
        /// the index after it, or 0 if there is none. Example: with AllChildren A,B,C,D and
        /// Children [A,D], inserting C checks B (not shown), then A at 0, and returns 1, giving
        /// [A,C,D].
        /// </summary>
        private int GetInsertPosition(int posInList)
        {
            if (posInList < 0)
                return 0;

            var node = AllChildren[posInList];
            var displayPos = Children.IndexOf(node);

            return displayPos >= 0 ? displayPos + 1 : GetInsertPosition(--posInList);
        }
    }
}
