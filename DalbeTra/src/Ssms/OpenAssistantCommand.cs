/*
 * Registers the menu command that opens the assistant for the current database, handing the work
 * to the package's CoreController. Initialize must run after the package can supply its menu
 * command service. The constructor looks that service up through the package and adds a
 * MenuCommand keyed by the command set GUID and id.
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
    internal sealed class OpenAssistantCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0102;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("dbded3b5-5dfb-49b9-bef7-de4e04bbb015");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenAssistantCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private OpenAssistantCommand(Assistant package)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));

            // If the package offers no OleMenuCommandService, the constructor still succeeds, but
            // no handler is added and no error is raised.
            if(ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // This set GUID is shared with the other object commands, which use ids 0x100,
                // 0x101 and 0x103. Id 0x0102 must stay unique within the set and match the entry
                // in the command table.
                var menuCommandID = new CommandID(CommandSet, CommandId);
                var menuItem = new MenuCommand(MenuItemCallback, menuCommandID);
                // MenuCommand binds the click to MenuItemCallback. Sender and event args are not
                // used, so the action depends only on the controller's state.
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenAssistantCommand Instance { get; private set; }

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
            // The static property keeps the command object, and with it the click handler,
            // reachable after Initialize returns.
            Instance = new OpenAssistantCommand(package);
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
            // open assistant with current db
            package.CoreController.OpenAssistantWithCurrentDatabase();
        }
    }
}
