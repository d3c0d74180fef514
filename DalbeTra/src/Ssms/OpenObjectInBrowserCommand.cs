/*
 * Adds a menu command whose click calls CoreController.BrowseSelectedObject on the owning package.
 * The command is registered once, in the constructor that Initialize calls, under the command set
 * GUID shared with the other object commands and id 0x103. Whatever counts as the selected object
 * is decided by the controller, not here.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using DalbeTra.Model;

namespace DalbeTra.Ssms
{
    /// <summary>
    /// Command handler
    /// </summary>
    public class OpenObjectInBrowserCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x103;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("dbded3b5-5dfb-49b9-bef7-de4e04bbb015");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenObjectInBrowserCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private OpenObjectInBrowserCommand(Assistant package)
        {
            // A null package fails at once, before any service lookup runs.
            this.package = package ?? throw new ArgumentNullException(nameof(package));

            // The package is the service provider here. A missing or differently typed service
            // leaves the command unregistered without an error.
            if(ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // The pair of set GUID and id 0x103 must match an entry in the command table and
                // stay unique among the commands that share this set.
                var menuCommandID = new CommandID(CommandSet, CommandId);
                // The handler runs on every click and takes nothing from the sender or the event
                // args.
                var menuItem = new MenuCommand(MenuItemCallback, menuCommandID);
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenObjectInBrowserCommand Instance { get; private set; }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider
        {
            get
            {
                // Returning the package lets the constructor reach the shell's services through
                // it.
                return package;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(Assistant package)
        {
            // Calling Initialize again creates a second instance, which adds the same command id
            // once more and replaces Instance.
            Instance = new OpenObjectInBrowserCommand(package);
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
            package.CoreController.BrowseSelectedObject();
        }
    }
}
