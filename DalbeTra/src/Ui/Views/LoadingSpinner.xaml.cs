/*
 * Loads the LoadingSpinner control's XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace DalbeTra.Ui.Views
{
    public partial class LoadingSpinner : UserControl
    {
        public LoadingSpinner()
        {
            InitializeComponent();
        }
    }
}
