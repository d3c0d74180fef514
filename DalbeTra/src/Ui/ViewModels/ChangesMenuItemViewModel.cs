/*
 * Supplies the "Changes" submenu of one object. On first load it asks the version history
 * repository for the object's latest changes and turns each one into a menu item. Clicking an item
 * fetches the old and new version texts and hands them to the diff tool.
 */
using System.Linq;
using DalbeTra.Data;
using DalbeTra.ExternalTools;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Utilities;

namespace DalbeTra.Ui.ViewModels
{
    public class ChangesMenuItemViewModel: MenuItemViewModel
    {
        public ChangesMenuItemViewModel(SqlObject sqlObject, IVersionHistoryRepository repository, IDiffTool diffTool)
        {
            Name = "Changes";
            SqlObject = sqlObject;
            Repository = repository;
            DiffTool = diffTool;
        }

        public SqlObject SqlObject { get; }

        public IVersionHistoryRepository Repository { get; }

        public IDiffTool DiffTool { get; }

        protected override void LazyLoad()
        {
            // The command can never execute, so this entry shows as disabled.
            MenuItemViewModel CreateNoChangesPlaceholder()
            {
                    return new MenuItemViewModel
                    {
                        Name = "No changes",
                        Action = new RelayCommand(() =>
                        {
                            // Do nothing
                        },
                        () => false),
                    };
            }

            MenuItemViewModel CreateChangeItem(VersionChange change)
            {
                // Labelled with the newer version's timestamp and user; each click runs ShowDiff
                // for the change captured here.
                return new MenuItemViewModel
                {
                    Name = change.To.ChangeDatetime + " " + change.To.ChangeUser,
                    Action = new RelayCommand(() =>
                    {
                        ShowDiff(change);
                    })
                };
            }

            // Cleared first so that a repeated load never stacks duplicate entries.
            SubMenus.Clear();

            // At most ten changes are requested; an empty result leaves only the placeholder added
            // below.
            var changes = Repository.GetLatestChanges(SqlObject.Identifier, count: 10);

            foreach (var change in changes)
            {
                SubMenus.Add(CreateChangeItem(change));
            }

            if (!changes.Any())
            {
                SubMenus.Add(CreateNoChangesPlaceholder());
            }
        }

        private void ShowDiff(VersionChange change)
        {
            // Texts are requested in From, To order, so index 0 is used as the old text and index
            // 1 as the new one.
            var texts = Repository.GetVersionTexts(SqlObject.Identifier, new []{change.From, change.To});
            var oldText = texts[0];
            var newText = texts[1];
            DiffTool.ShowChange(change, oldText, newText);
        }
    }
}
