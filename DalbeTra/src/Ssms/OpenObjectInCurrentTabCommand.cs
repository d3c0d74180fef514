/*
 * Registers one menu command in the package's command set and, when it is invoked, asks the
 * package's core controller to replace the content of the current query tab. Initialize must run
 * with the owning package before the command exists; it builds the single instance, whose
 * constructor finds the menu command service through the package and adds the command. The command
 * keeps no state of its own and forwards straight to the controller.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

namespace DalbeTra.Ssms
{
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// Command handler
    /// </summary>
    public class OpenObjectInCurrentTabCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0104;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("dbded3b5-5dfb-49b9-bef7-de4e04bbb015");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenObjectInCurrentTabCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private OpenObjectInCurrentTabCommand(Assistant package)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));

            // If the package offers no OleMenuCommandService, the instance is still created but no
            // menu item is added, so the callback can never fire.
            if (ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                var menuCommandId = new CommandID(CommandSet, CommandId);
                var menuItem = new MenuCommand(this.MenuItemCallback, menuCommandId);
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenObjectInCurrentTabCommand Instance { get; private set; }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider => this.package;

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(Assistant package)
        {
            // Each call builds a new instance and replaces Instance.
            Instance = new OpenObjectInCurrentTabCommand(package);
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            // Finding the tab and deciding what goes in it both happen in the controller; the
            // sender and event arguments are ignored.
            this.package.CoreController.ReplaceTabContent();
        }
    }
}
