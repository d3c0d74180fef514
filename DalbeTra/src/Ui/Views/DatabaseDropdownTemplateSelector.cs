/*
 * Chooses the data template for entries of the database dropdown: content rendered outside any
 * ComboBoxItem, such as the closed box's current selection, gets SelectedTemplate, while list
 * entries get DatabaseTemplate for database view models and DefaultTemplate for anything else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalbeTra.Ui.ViewModels;

namespace DalbeTra.Ui.Views
{
    public class DatabaseDropdownTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SelectedTemplate { get; set; }
        public DataTemplate DatabaseTemplate { get; set; }
        public DataTemplate DefaultTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (GetFirstParent<ComboBoxItem>(container) == null)
            {
                return SelectedTemplate;
            }

            if (item is DatabaseViewModel)
            {
                return DatabaseTemplate;
            }

            return DefaultTemplate;
        }

        /// <summary>
        /// Walks up the visual tree starting from the container itself and returns the first
        /// element of type T, or null once the top of the tree is passed.
        /// </summary>
        public static T GetFirstParent<T>(DependencyObject container) where T : DependencyObject
        {
            if (container == null)
            {
                return null;
            }

            if (container is T t)
            {
                return t;
            }

            return GetFirstParent<T>(VisualTreeHelper.GetParent(container));
        }
    }
}
