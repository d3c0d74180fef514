/*
 * Defines the tool window that hosts the browser view, and the menu command that asks the core
 * controller to open it. The window builds its view model only in OnCreate, after the shell has
 * tied it to the owning package, because the view model needs that package's CoreController. The
 * command registers itself with the package's menu command service when Initialize is called.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DalbeTra.Ui.ViewModels;
using DalbeTra.Ui.Views;

namespace DalbeTra.Ssms
{
    /// <summary>
    /// The shell identifies this tool window pane type by this GUID.
    /// </summary>
    [Guid("0df6c0f2-3e8f-4985-8b99-44a7c85d9ccb")]
    public sealed class AssistantWindow : ToolWindowPane
    {
        public BrowserViewModel BrowserViewModel { get; private set; }

        public AssistantWindow() : base(null)
        {
            Caption = "Cyratia® Assistant";
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Package is cast to Assistant, so this pane works only when that package owns it.
            BrowserViewModel = new BrowserViewModel(((Assistant)Package).CoreController);
            // The view and its view model are made together, and the view model stays reachable
            // through BrowserViewModel.
            Content = new Browser { DataContext = BrowserViewModel };
        }
    }


    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class AssistantWindowCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0100;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("90bbef2c-9aec-4edd-9b1c-b962f48cb8a2");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="AssistantWindowCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private AssistantWindowCommand(Assistant package)
        {
            this.package = package ?? throw new ArgumentNullException("package");



            // When the service is missing or of another type, the command is not registered and no
            // error is raised.
            if(ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // This command set GUID differs from the one the object commands use, so id 0x0100
                // here does not clash with OpenObjectInNewTabCommand's 0x100.
                var menuCommandID = new CommandID(CommandSet, CommandId);
                var menuItem = new MenuCommand(ShowToolWindow, menuCommandID);
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static AssistantWindowCommand Instance { get; private set; }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider
        {
            get
            {
                // The package itself serves as the service provider.
                return package;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(Assistant package)
        {
            // Each call builds a new instance, which registers its command again and replaces
            // Instance.
            Instance = new AssistantWindowCommand(package);
        }

        /// <summary>
        /// Shows the tool window when the menu item is clicked.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        private void ShowToolWindow(object sender, EventArgs e)
        {
            package.CoreController.OpenAssistant();
        }
    }
}
