/*
 * Binds menu command 0x100 of the shared object command set to CoreController.EditSelectedObject
 * on the owning package. The constructor, reached only through Initialize, looks up the menu
 * command service through the package and adds the command. Which object is selected, and how it
 * is opened, is decided by the controller.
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
    internal sealed class OpenObjectInNewTabCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x100;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("dbded3b5-5dfb-49b9-bef7-de4e04bbb015");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenObjectInNewTabCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private OpenObjectInNewTabCommand(Assistant package)
        {
            // A null package throws before any service lookup is tried.
            this.package = package ?? throw new ArgumentNullException(nameof(package));

            // A missing or differently typed menu service leaves the command unregistered, and no
            // error is raised.
            if(ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // Id 0x100 shares this set GUID with ids 0x101, 0x102 and 0x103. It does not clash
                // with AssistantWindowCommand's 0x0100, whose set GUID differs.
                var menuCommandID = new CommandID(CommandSet, CommandId);
                // The callback ignores its sender and event args, so every click makes the same
                // controller call.
                var menuItem = new MenuCommand(MenuItemCallback, menuCommandID);
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenObjectInNewTabCommand Instance { get; private set; }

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
            // The static Instance keeps the command referenced. Calling Initialize twice would add
            // the same id again and replace Instance.
            Instance = new OpenObjectInNewTabCommand(package);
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
            package.CoreController.EditSelectedObject();
        }
    }
}
