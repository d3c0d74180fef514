/*
 * Loads the browser control's XAML; its only handler marks mouse-wheel events over the database
 * drop-down as handled so they go no further.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace DalbeTra.Ui.Views
{
    public partial class Browser : UserControl
    {
        public Browser()
        {
            InitializeComponent();
        }

        // Prevent scroll wheel from modifying the database combo box selection.
        private void OnDatabaseDropdownMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }
    }
}
