/*
 * Opens the add-in's user interface pieces from one place: the quick-open pop-up, the assistant
 * tool window and error message boxes. The same Assistant instance serves as Package, which finds
 * tool windows, and as ServiceProvider, which supplies the automation object and message boxes.
 * Settings is passed through to the pop-up's controller.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Ui.Controllers;
using DalbeTra.Ui.Views;
using DalbeTra.Ui.ViewModels;

namespace DalbeTra.Ui
{
    public class UiFactory : IUiFactory
    {
        public UiFactory(Assistant serviceProvider, Settings settings)
        {
            Package = serviceProvider;
            ServiceProvider = serviceProvider;
            Settings = settings;
        }

        public Assistant Package { get; set; }
        public IServiceProvider ServiceProvider { get; }
        public Settings Settings { get; }

        public void OpenQuickEdit(IEnumerable<SqlObject> objects, Action<Identifier> editObject)
        {
            var env = (DTE)ServiceProvider.GetService(typeof(DTE));
            var controller = new QuickOpenController(
                objects,
                Settings
            );
            var window = new QuickOpen();
            controller.BindView(window, editObject);

            var ssmsWindow = new WindowAdapter(env.MainWindow);
            window.Show(ssmsWindow);
            // Placed after Show, 50 pixels right of and below the active window's top-left corner;
            // for an active window at (200, 120) the pop-up lands at (250, 170).
            window.SetDesktopLocation(env.ActiveWindow.Left + 50, env.ActiveWindow.Top + 50);
        }
        
        public BrowserViewModel OpenAssistantWindow()
        {
            // Instance id 0 with create set to true, so the single assistant window is created on
            // first use and found again on later calls.
            var toolWindow = Package.FindToolWindow(typeof(AssistantWindow), 0, true);
            if (toolWindow?.Frame == null)
                throw new NotSupportedException("Cannot create tool window");
            // ThrowOnFailure turns a failing result code from Show into an exception, so the view
            // model is returned only once the frame is shown.
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)toolWindow.Frame).Show());
            return ((AssistantWindow)toolWindow).BrowserViewModel;
        }

        public void OpenMessageBox(string message)
        {
            // Shown with no title, a critical icon and a single OK button.
            VsShellUtilities.ShowMessageBox(
                ServiceProvider,
                message,
                null,
                OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
