/*
 * Loads the ContentView control's XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace DalbeTra.Ui.Views
{
    public partial class ContentView : UserControl
    {
        public ContentView()
        {
            InitializeComponent();
        }
    }
}
