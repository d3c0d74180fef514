/*
 * Holds the registered databases shown in the dropdown and the one currently selected. The
 * constructor loads all registered entries sorted by name and reselects the most recently used one
 * if its data source is available. OpenDatabase reuses or registers a database, and RemoveCommand
 * unregisters one. Every selection change is written back as the most recent entry and refreshes
 * the enabled state of the refresh, new-query and browser commands, which all act on the selected
 * database.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DalbeTra.Data;
using DalbeTra.Model;
using DalbeTra.Ssms;

namespace DalbeTra.Ui.ViewModels
{
    public class BrowserViewModel: BaseViewModel
    {
        private IRegisteredDatabases RegisteredDatabases => CoreController.RegisteredDatabases;
        public ObservableCollection<DatabaseViewModel> DatabaseDropdownItems { get; } = new ObservableCollection<DatabaseViewModel>();

        private RelayCommand<DatabaseViewModel> removeCommand;
        public RelayCommand<DatabaseViewModel> RemoveCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                return removeCommand ?? (removeCommand = new RelayCommand<DatabaseViewModel>((m) =>
                {
                    // Entries with an empty id have no registry record, so only the list item is
                    // removed.
                    if (m.RegisteredDatabaseId != Guid.Empty)
                    {
                        RegisteredDatabases.Delete(m.RegisteredDatabaseId);
                    }

                    DatabaseDropdownItems.Remove(m);

                    // When the removed entry was selected, or nothing was selected, selection
                    // moves to the first remaining entry, or to null if the list is now empty.
                    if (SelectedDatabase == m || SelectedDatabase == null)
                    {
                        SelectedDatabase = DatabaseDropdownItems.FirstOrDefault();
                    }
                }));
            }
        }

        public RelayCommand RefreshDatabaseCommand { get; }
        public RelayCommand NewQueryCommand { get; }

        private DatabaseViewModel selectedDatabase;
        public DatabaseViewModel SelectedDatabase
        {
            get => selectedDatabase;
            set
            {
                if (value == selectedDatabase)
                {
                    return;
                }

                selectedDatabase = value;
                // Clearing the selection stores Guid.Empty as the most recent entry.
                RegisteredDatabases.MostRecent = value?.RegisteredDatabaseId ?? Guid.Empty;
                NotifyPropertyChanged();
                RefreshDatabaseCommand.RaiseCanExecuteChanged();
                NewQueryCommand.RaiseCanExecuteChanged();
                OpenInWebBrowserCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand<BaseViewModel> DropdownChangedCommand { get; }

        public RelayCommand OpenInWebBrowserCommand { get; }

        public ICoreController CoreController { get; }

        public BrowserViewModel(ICoreController coreController)
        {
            CoreController = coreController;
            RefreshDatabaseCommand = new RelayCommand(() =>
            {
                selectedDatabase.Refresh();
            }, () => selectedDatabase != null);

            NewQueryCommand = new RelayCommand(() =>
            {
                selectedDatabase.OpenNewQueryWindow();
            }, () => selectedDatabase != null);

            DropdownChangedCommand = new RelayCommand<BaseViewModel>(DropdownChanged);

            OpenInWebBrowserCommand = new RelayCommand(() =>
            {
                selectedDatabase.OpenInWebBrowser();
            }, () => selectedDatabase != null );

            // Must run after the commands are created, because selecting the initial database goes
            // through the SelectedDatabase setter, which raises CanExecuteChanged on each of them.
            PopulateDropdownWithInitialValues();
        }

        public void OpenDatabase(Database database)
        {
            // An existing entry whose Database equals the given one is selected; otherwise the
            // database is registered and inserted.
            SelectedDatabase =
                DatabaseDropdownItems.FirstOrDefault(x => x.Database.Equals(database))
                ?? AddDatabaseMatchingName(database);
        }

        void DropdownChanged(BaseViewModel viewModel)
        {
            // Anything other than a DatabaseViewModel clears the selection.
            var databaseViewModel = viewModel as DatabaseViewModel;
            SelectedDatabase = databaseViewModel;
        }

        private DatabaseViewModel CreateDatabaseViewModel(Database database, Guid databaseId)
        {
            var connectionString = database.ConnectionString.ToString();
            // Each entry gets its own repositories, built on the database's connection string.
            var dataSource = new DatabaseObjectsDataSource(new SqlRepository(connectionString), new VersionHistoryRepository(connectionString));
            var objectExplorer = new ObjectExplorer(database);
            return new DatabaseViewModel(database, dataSource, CoreController, objectExplorer)
            {
                Name = database.DatabaseName,
                RegisteredDatabaseId = databaseId
            };
        }

        private void PopulateDropdownWithInitialValues()
        {
            var currentId = RegisteredDatabases.MostRecent;

            foreach (var item in RegisteredDatabases.GetAll().OrderBy(d => d.DatabaseName))
            {
                var database = CoreController.RegisteredServers.GetDatabase(item.Server, item.DatabaseName);

                var databaseViewModel = CreateDatabaseViewModel(database, item.Id);
                DatabaseDropdownItems.Add(databaseViewModel);
                // The most recent entry is selected only when its data source reports itself
                // available; otherwise the dropdown starts with no selection.
                if (item.Id == currentId && databaseViewModel.DataSource.IsAvailable)
                {
                    SelectedDatabase = databaseViewModel;
                }
            }
        }

        private DatabaseViewModel AddDatabaseMatchingName(Database database)
        {
            // Registration returns the id kept on the view model, which RemoveCommand later
            // deletes.
            var databaseId = RegisteredDatabases.Add(database.ConnectionString.ToString());
            var databaseViewModel = CreateDatabaseViewModel(database, databaseId);
            if (databaseViewModel == null)
            {
                return null;
            }

            // Inserts before the first entry whose name sorts after the new one, ignoring case.
            // With "alpha" and "delta" listed, "Beta" goes to index 1; a name that sorts after all
            // of them goes to the end.
            for (var i = 0; i < DatabaseDropdownItems.Count; i++)
            {
                if (string.Compare(database.DatabaseName, DatabaseDropdownItems[i].Name, StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    DatabaseDropdownItems.Insert(i, databaseViewModel);
                    return databaseViewModel;
                }
            }

            DatabaseDropdownItems.Add(databaseViewModel);
            return databaseViewModel;
        }
    }
}
