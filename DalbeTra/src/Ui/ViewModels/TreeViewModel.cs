/*
 * Factory delegates for tree view models: one builds a leaf from a model, the other builds a named
 * branch from child view models.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace DalbeTra.Ui.ViewModels
{
    public delegate TViewModel CreateLeafDelegate<in TModel, out TViewModel>(TModel model);
    public delegate TViewModel CreateBranchDelegate<TViewModel>(string name, IEnumerable<TViewModel> children);

}
