/*
 * Tree node whose context menu is always empty, so HasContextMenu is false.
 */
using System.Collections.Generic;

namespace DalbeTra.Ui.ViewModels
{
    public class VoidTreeItemViewModel<TData> : FilteredTreeItemViewModel<TData>
    {
        public override IList<MenuItemViewModel> ContextMenuItems => new MenuItemViewModel[] { };
    }
}
