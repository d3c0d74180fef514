/*
 * Binds menu command 0x0101 of the shared object command set to
 * CoreController.OpenEditObjectTextbox on the owning package. All of the work happens in the
 * controller. This class only registers the command in its constructor, which Initialize calls
 * once the package can supply its menu command service.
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
    internal sealed class OpenObjectFromTextboxCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0101;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("dbded3b5-5dfb-49b9-bef7-de4e04bbb015");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Assistant package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenObjectFromTextboxCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private OpenObjectFromTextboxCommand(Assistant package)
        {
            // The null check runs before the service lookup, so the lookup never runs through a
            // null package.
            this.package = package ?? throw new ArgumentNullException(nameof(package));

            // When the package has no OleMenuCommandService, nothing is registered and the
            // constructor still returns normally.
            if(ServiceProvider.GetService(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // Set GUID and id together identify the command. Id 0x0101 sits beside 0x100,
                // 0x102 and 0x103 in this set and must match the command table.
                var menuCommandID = new CommandID(CommandSet, CommandId);
                // Clicks go straight to MenuItemCallback, which ignores its arguments.
                var menuItem = new MenuCommand(MenuItemCallback, menuCommandID);
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenObjectFromTextboxCommand Instance { get; private set; }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider
        {
            get
            {
                // The package acts as the service provider for the lookup in the constructor.
                return package;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(Assistant package)
        {
            // The instance is held statically so the registered command object stays referenced. A
            // second call would register the same id again and replace Instance.
            Instance = new OpenObjectFromTextboxCommand(package);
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
            // open textbox to enter name of an object in
            package.CoreController.OpenEditObjectTextbox();
        }
    }
}
