/*
 * Switches between a not-started note, a spinner, a failure note and the loaded content according
 * to a LoadingStatus. Status and Message are dependency properties whose change callbacks call
 * UpdateVisibility and refresh the message text, so values set by bindings, which skip the CLR
 * setters, still update the view. Content placed inside the control in XAML arrives through
 * LoadedElement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DalbeTra.Ui.ViewModels;

namespace DalbeTra.Ui.Views
{
    [ContentProperty(nameof(LoadedElement))]
    public partial class AsyncLoader : UserControl
    {
        private UIElement loadedElement;

        public AsyncLoader()
        {
            InitializeComponent();
            // The default Status raises no change callback, so the initial layout must be applied
            // here once the named parts exist.
            UpdateVisibility(Status);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set
            {
                SetValue(MessageProperty, value);
                MessageHolder.Text = value;
            }
        }

        public LoadingStatus Status
        {
            get => (LoadingStatus)GetValue(StatusProperty);
            set
            {
                SetValue(StatusProperty, value);
                UpdateVisibility(value);
            }
        }

        public UIElement LoadedElement
        {
            get => loadedElement;
            set
            {
                loadedElement = value;
                Presenter.Content = value;
                // Visibility follows the Status already in force, so content assigned after a
                // status change starts out in the right state.
                loadedElement.Visibility = Status == LoadingStatus.Succeeded ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Failed, IsLoading and NotStarted each show one indicator, and the message shows in every
        /// state but Succeeded; for Failed, the failure part and message are visible while the
        /// spinner, info and loaded content collapse.
        /// </summary>
        public void UpdateVisibility(LoadingStatus newStatus)
        {
            Failure.Visibility = newStatus == LoadingStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
            Spinner.Visibility = newStatus == LoadingStatus.IsLoading ? Visibility.Visible : Visibility.Collapsed;
            Info.Visibility = newStatus == LoadingStatus.NotStarted ? Visibility.Visible : Visibility.Collapsed;
            MessageHolder.Visibility = newStatus == LoadingStatus.Succeeded ? Visibility.Collapsed : Visibility.Visible;

            // Null until content is assigned, which can come after the constructor's first call.
            if (LoadedElement != null)
                LoadedElement.Visibility = newStatus == LoadingStatus.Succeeded
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// NotStarted is the default, so a fresh loader shows the info part until a status is set.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(
                nameof(Status),
                typeof(LoadingStatus),
                typeof(AsyncLoader),
                new PropertyMetadata(LoadingStatus.NotStarted, StatusUpdated));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
                typeof(AsyncLoader),
                new PropertyMetadata(string.Empty, MessageUpdated));

        private static void StatusUpdated(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ((AsyncLoader)dependencyObject).UpdateVisibility((LoadingStatus)dependencyPropertyChangedEventArgs.NewValue);
        }

        private static void MessageUpdated(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ((AsyncLoader)dependencyObject).MessageHolder.Text = dependencyPropertyChangedEventArgs.NewValue as string;
        }
    }
}
