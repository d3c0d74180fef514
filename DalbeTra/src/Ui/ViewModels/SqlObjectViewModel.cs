/*
 * Tree node over SqlObject data. Folder nodes (null Data) offer Collapse All and Expand All, while
 * object nodes offer whichever commands the caller assigned to the public fields. IconMoniker maps
 * the object type to a Visual Studio image moniker. Constructor children go only into AllChildren
 * and appear in Children after a visibility pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using DalbeTra.Model;
using Image = System.Windows.Controls.Image;

namespace DalbeTra.Ui.ViewModels
{
    public class SqlObjectViewModel : FilteredTreeItemViewModel<SqlObject>
    {
        /// <summary>
        /// A null field leaves its menu entry out; assign these before the menu is read.
        /// </summary>
        public RelayCommand EditObjectCommand;
        public RelayCommand SelectInObjectExplorerCommand;
        public ChangesMenuItemViewModel ChangesMenuItem;

        public SqlObjectViewModel(IEnumerable<SqlObjectViewModel> children = null)
        {
            // Children are not put into Children here, so they stay hidden until UpdateVisibility
            // runs.
            if (children != null)
                AllChildren.AddRange(children);
        }


        /// <summary>
        /// Rebuilt on every read, creating new menu items and commands each time; HasContextMenu
        /// enumerates it too.
        /// </summary>
        public override IList<MenuItemViewModel> ContextMenuItems => GetContextMenuItems().ToList();

        private IEnumerable<MenuItemViewModel> GetContextMenuItems()
        {
            if (Data == null)
            {
                // A folder with no visible children gets no entries, which makes HasContextMenu
                // false.
                if (Children.Any())
                {
                    yield return new MenuItemViewModel { Action = new RelayCommand(CollapseRecursive), Name = "Collapse All" };
                    yield return new MenuItemViewModel { Action = new RelayCommand(ExpandRecursive), Name = "Expand All" };
                }
            }
            else
            {
                if (EditObjectCommand != null)
                    yield return new MenuItemViewModel { Action = EditObjectCommand, Name = "Edit" };

                if (SelectInObjectExplorerCommand != null)
                    yield return new MenuItemViewModel { Action = SelectInObjectExplorerCommand, Name = "Select in Object Explorer" };

                if (ChangesMenuItem != null)
                    yield return ChangesMenuItem;
            }
        }

        // ReSharper disable once InconsistentNaming
        public ImageMoniker IconMoniker
        {
            get
            {
                // Null Data marks a grouping folder rather than a database object.
                if (Data == null)
                    return KnownMonikers.FolderClosed;

                switch (Data.Type)
                {
                    case SqlObjectType.View: return KnownMonikers.View;
                    case SqlObjectType.Table: return KnownMonikers.Table;

                    // Aggregate functions share the scalar function icon with CLR and SQL scalar
                    // functions.
                    case SqlObjectType.AggregateFunction:
                    case SqlObjectType.ClrScalarFunction:
                    case SqlObjectType.SqlScalarFunction: return KnownMonikers.ScalarFunction;

                    case SqlObjectType.ClrDmlTrigger:
                    case SqlObjectType.SqlDmlTrigger: return KnownMonikers.Trigger;

                    case SqlObjectType.ClrStoredProcedure:
                    case SqlObjectType.SqlStoredProcedure: return KnownMonikers.Procedure;

                    case SqlObjectType.ClrTableValuedFunction:
                    case SqlObjectType.SqlTableValuedFunction: return KnownMonikers.TableFunction;

                    case SqlObjectType.Diagram: return KnownMonikers.Diagram;
                    case SqlObjectType.TableType: return KnownMonikers.UserDefinedTableType;
                    case SqlObjectType.ExtendedProcedure: return KnownMonikers.StoredProcedure;
                    // Any type not listed falls back to the MissingFile icon.
                    default:
                        return KnownMonikers.MissingFile;
                }
            }
        }

        /// <summary>
        /// Descends only through visible Children, so hidden nodes keep their state; children are
        /// expanded before their parent.
        /// </summary>
        void ExpandRecursive()
        {
            foreach (var child in Children.OfType<SqlObjectViewModel>())
                child.ExpandRecursive();

            IsExpanded = true;
        }

        /// <summary>
        /// Walks AllChildren, so hidden nodes are collapsed as well, and both expansion flags are
        /// cleared on each one.
        /// </summary>
        void CollapseRecursive()
        {
            foreach (var child in AllChildren.OfType<SqlObjectViewModel>())
                child.CollapseRecursive();

            IsExpanded = false;
        }

    }
}
