/*
 * A WPF user control whose markup declares only an empty, named UserControl. Its code-behind loads
 * that markup and holds a click handler that shows a message box.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace DalbeTra.Ssms
{
    /// <summary>
    /// Interaction logic for AssistantWindowControl.
    /// </summary>
    public partial class AssistantWindowControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssistantWindowControl"/> class.
        /// </summary>
        public AssistantWindowControl()
        {
            // Loads the markup, which adds no child elements to the control.
            this.InitializeComponent();
        }

        /// <summary>
        /// Handles click on the button by displaying a message box.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", Justification = "Sample code")]
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Default event handler naming pattern")]
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The message names the control's ToString result, formatted with the current UI
            // culture, under the caption AssistantWindow.
            MessageBox.Show(
                string.Format(System.Globalization.CultureInfo.CurrentUICulture, "Invoked '{0}'", this.ToString()),
                "AssistantWindow");
        }
    }
}
