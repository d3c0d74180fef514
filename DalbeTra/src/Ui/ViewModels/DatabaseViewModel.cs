/*
 * Backs one database in the browser. Reading Items for the first time loads all objects from the
 * data source into a tree: one node per schema, built by TreeBuilder, plus two group nodes for
 * specially flagged objects. Filtering by name happens locally whenever FilterText changes, while
 * SearchDatabase asks the data source to search object definitions. Refresh builds a new tree on a
 * detached root and merges it into the existing one. Status tracks loading and gates search, and
 * the default item action either opens an object for editing or runs sp_help on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using DalbeTra.Data;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Utilities;

namespace DalbeTra.Ui.ViewModels
{
    public sealed class DatabaseViewModel: BaseViewModel
    {
        /// <summary>
        /// BrowserViewModel treats Guid.Empty as an entry with no registry record.
        /// </summary>
        public Guid RegisteredDatabaseId { get; set; }

        public Database Database { get; }
        public string Name { get; set; }

        /// <summary>
        /// Invisible root whose Children feed Items; it stays null until Items is first read.
        /// </summary>
        private FilteredTreeItemViewModel<SqlObject> items;

        private string filterText;
        public string FilterText
        {
            get => filterText;
            set
            {
                if (filterText == value)
                {
                    return;
                }

                filterText = value;
                NotifyPropertyChanged();
                // Every change refilters the existing tree at once and re-evaluates whether search
                // is allowed.
                ApplyFilters();
                SearchDatabaseCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand SearchDatabaseCommand { get; }

        public RelayCommand<FilteredTreeItemViewModel<SqlObject>> PerformDefaultActionForItemCommand { get; }

        public ObservableCollection<FilteredTreeItemViewModel<SqlObject>> Items
        {
            get
            {
                // The tree is built on first read, so nothing is queried until something reads
                // Items.
                if (items == null)
                {
                    items = new VoidTreeItemViewModel<SqlObject>();
                    PopulateItems();
                }

                return items.Children;
            }
        }

        private LoadingStatus status;

        public LoadingStatus Status
        {
            get => status;
            private set
            {
                if (status == value)
                {
                    return;
                }

                status = value;
                NotifyPropertyChanged();
                SearchDatabaseCommand.RaiseCanExecuteChanged();
            }
        }

        public void Refresh()
        {
            Status = LoadingStatus.IsLoading;

            try
            {
                // A detached root is filled first, so a failing query leaves the current tree
                // untouched and only sets Failed.
                var localRoot = new SqlObjectViewModel(null);
                PopulateItemsFromDatabase(localRoot);

                // Merging into the existing root, rather than swapping it, keeps the same root
                // instance behind Items.
                MergeTrees(this.items, localRoot);
                ApplyFilters();
                Status = LoadingStatus.Succeeded;
            }
            catch (Exception)
            {
                Status = LoadingStatus.Failed;
            }
        }

        public string Server => Database.Server;

        public ICoreController CoreController { get; }

        public IObjectExplorer ObjectExplorer { get; }

        public IDatabaseObjectsDataSource DataSource { get; }

        public DatabaseViewModel(Database database, IDatabaseObjectsDataSource dataSource, ICoreController coreController, IObjectExplorer objectExplorer)
        {
            // Starts as loading, so search stays disabled until the first load finishes.
            status = LoadingStatus.IsLoading;

            SearchDatabaseCommand = new RelayCommand(SearchDatabase, CanSearchDatabase);
            Database = database;
            DataSource = dataSource;
            CoreController = coreController;
            ObjectExplorer = objectExplorer;
            PerformDefaultActionForItemCommand = new RelayCommand<FilteredTreeItemViewModel<SqlObject>>(PerformDefaultActionForItem);
        }

        public void OpenNewQueryWindow()
        {
            CoreController.NewQuery(Database.Server, Database.DatabaseName);
        }

        public void OpenInWebBrowser()
        {
            var trimmedUrl = DataSource.ApplicationUrl?.Trim();
            if (string.IsNullOrEmpty(trimmedUrl))
            {
                return;
            }

            if (!trimmedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Process.Start opens the URL through the shell's default handler.
            Process.Start(trimmedUrl);
        }

        /// <summary>
        /// Equality comparer built from a delegate. GetHashCode returns the same value for every
        /// item, so only the delegate decides which items match.
        /// </summary>
        class CustomComparer<TType> : EqualityComparer<TType>
        {
            private readonly Func<TType, TType, bool> comparer;

            public CustomComparer(Func<TType, TType, bool> comparer)
            {
                this.comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
            }

            public override bool Equals(TType x, TType y)
            {
                return comparer(x, y);
            }

            public override int GetHashCode(TType obj)
            {
                return 0;
            }
        }

        private static void MergeTrees(FilteredTreeItemViewModel<SqlObject> target, FilteredTreeItemViewModel<SqlObject> source)
        {
            // Visible children are cleared at every level; Refresh calls ApplyFilters right after
            // the merge.
            target.Children.Clear();
            SeriesUtil.Merge(target.AllChildren, source.AllChildren, new CustomComparer<FilteredTreeItemViewModel<SqlObject>>(AreEqual));
            // Children are paired by index, so this relies on the merge leaving the target list in
            // the same order and length as the source list.
            for (int i = 0; i < target.AllChildren.Count; i++)
            {
                MergeTrees(target.AllChildren[i], source.AllChildren[i]);
            }
        }

        private static bool AreEqual(FilteredTreeItemViewModel<SqlObject> a, FilteredTreeItemViewModel<SqlObject> b)
        {
            // Two nodes match when their names are equal and either both lack data or both hold
            // objects with the same ObjectId. A renamed object, or a recreated one with a new id,
            // counts as different.
            if (a.Name != b.Name)
            {
                return false;
            }

            if (a.Data == null && b.Data == null)
            {
                return true;
            }

            // If one of them has data, the other will also need to have data at this point.
            // (due to how the names are generated)
            if (a.Data == null || b.Data == null)
            {
                return false;
            }

            return a.Data.ObjectId == b.Data.ObjectId;
        }

        bool CanSearchDatabase()
        {
            // Search needs a finished load and non-blank filter text.
            return Status != LoadingStatus.IsLoading && !string.IsNullOrWhiteSpace(FilterText);
        }

        void SearchDatabase()
        {
            Status = LoadingStatus.IsLoading;

            // Only nodes holding one of the returned ids pass the predicate. This replaces the
            // name filter until FilterText changes again, because the setter reapplies the name
            // filter.
            try
            {
                var objectIds = DataSource.SearchObjectDefinitions(FilterText);

                items.UpdateVisibility((string name, SqlObject o) => o != null && objectIds.Contains(o.ObjectId));

                Status = LoadingStatus.Succeeded;
            }
            catch (Exception)
            {
                Status = LoadingStatus.Failed;
            }
        }

        private void ApplyFilters()
        {
            // Brackets are removed and spaces trimmed, so "[usp_Get]" filters as "usp_Get"; blank
            // text means no filter.
            var filter = string.IsNullOrWhiteSpace(FilterText) ? null : FilterText.Replace("[", "").Replace("]", "").Trim();
            items?.UpdateVisibility((string name, SqlObject o) =>
            {
                // The predicate returns false for nodes without data, which are schema, prefix and
                // group nodes.
                if (o == null)
                {
                    return false;
                }

                if (filter == null)
                {
                    return true;
                }

                // Case-insensitive substring match against the name that UpdateVisibility passes
                // in.
                return name.IndexOf(filter, 0, StringComparison.InvariantCultureIgnoreCase) >= 0;
            });
        }

        private void PerformDefaultActionForItem(FilteredTreeItemViewModel<SqlObject> item)
        {
            if (item?.Data == null)
            {
                return;
            }

            var sqlObject = item.Data;

            // Editable object types open in an editor; every other object gets a query running
            // sp_help on it.
            if (CanEditObject(sqlObject))
            {
                EditObject(sqlObject);
                return;
            }
            else
            {
                // Single quotes in the quoted name are doubled so that the name stays one string
                // literal; a name a'b becomes 'a''b' inside the EXEC.
                CoreController.EditSql(Database.Server, Database.DatabaseName, $"EXEC sys.sp_help '{sqlObject.Identifier.QuotedName?.Replace("'", "''")}'");
            }
        }

        private void EditObject(SqlObject sqlObject)
        {
            CoreController.EditObject(Database.Server, Database.DatabaseName, sqlObject.Identifier);
        }

        private void SelectInObjectExplorer(SqlObject sqlObject)
        {
            ObjectExplorer.SelectNode(sqlObject);
        }

        private void PopulateItems()
        {
            // A failing query is caught and reported only through Status; any nodes already added
            // to the root stay in the tree.
            Status = LoadingStatus.IsLoading;

            try
            {
                PopulateItemsFromDatabase(items);
                ApplyFilters();
                Status = LoadingStatus.Succeeded;
            }
            catch
            {
                Status = LoadingStatus.Failed;
            }
        }

        private void PopulateItemsFromDatabase(FilteredTreeItemViewModel<SqlObject> rootNode)
        {
            // Sorting by schema and then by name puts the schema nodes, and the names fed to each
            // TreeBuilder, in alphabetical order. TreeBuilder keeps children in the order they
            // were first added.
            var allObjects = DataSource.GetObjects().OrderBy(o => o.Identifier.SchemaName).ThenBy(o => o.Identifier.Name).ToList();
            var versionHistory = DataSource.VersionHistory;

            void PopulateLocalRoot(FilteredTreeItemViewModel<SqlObject> localRoot, IEnumerable<SqlObject> objects)
            {
                var schemaGroups = objects.GroupBy(o => o.Identifier.SchemaName);
                foreach (var schema in schemaGroups)
                {
                    // One builder per schema, so prefix grouping never crosses schemas.
                    var tree = new TreeBuilder<SqlObject, SqlObjectViewModel>((o) =>
                    {
                        // Leaves are named by ObjectName, the same key that is split into the
                        // prefix path. Edit and changes entries exist only for editable types,
                        // while every leaf can be selected in Object Explorer.
                        var isEditable = CanEditObject(o);

                        return new SqlObjectViewModel(null)
                        {
                            Name = o.Identifier.ObjectName,
                            FullObjectName = o.Identifier.Name,
                            Data = o,
                            EditObjectCommand = isEditable ? new RelayCommand(() =>
                            {
                                EditObject(o);
                            }): null,
                            SelectInObjectExplorerCommand = new RelayCommand(() =>
                            {
                                SelectInObjectExplorer(o);
                            }),
                            ChangesMenuItem = isEditable ? new ChangesMenuItemViewModel(o, versionHistory, CoreController.DiffTool) : null,
                        };

                    }, (name, children) =>
                    {
                        return new SqlObjectViewModel(children)
                        {
                            Name = name,
                        };
                    });

                    foreach (var o in schema)
                    {
                        tree.Add(o.Identifier.ObjectName, o);
                    }

                    var schemaViewModel = tree.BuildTree();
                    // The schema node is always a branch, because TreeBuilder never collapses its
                    // root; its empty name is replaced here by the schema name.
                    schemaViewModel.Name = schema.Key;
                    localRoot.AllChildren.Add(schemaViewModel);
                }
            }

            // Objects returned by these two calls are grouped by schema under the two group nodes.
            // Those nodes are appended after all regular schema nodes, even when they are empty.
            var cyratiaPublic = allObjects.Remove(o => o.IsCyratiaPublic);
            var cyratiaSpecific = allObjects.Remove(o => o.IsCyratiaSpecific);

            var publicLocalRoot = new SqlObjectViewModel(null)
            {
                Name = "<Cyratia Public>",
            };
            var privateLocalRoot = new SqlObjectViewModel(null)
            {
                Name = "<Cyratia Private>",
            };

            PopulateLocalRoot(rootNode, allObjects);
            PopulateLocalRoot(publicLocalRoot, cyratiaPublic);
            PopulateLocalRoot(privateLocalRoot, cyratiaSpecific);

            rootNode.AllChildren.Add(publicLocalRoot);
            rootNode.AllChildren.Add(privateLocalRoot);
        }

        private bool CanEditObject(SqlObject o)
        {
            // Procedures, scalar and table-valued functions, views and triggers count as editable;
            // any other type supports only the sp_help lookup and Object Explorer selection.
            switch (o.Type)
            {
                case SqlObjectType.SqlScalarFunction:
                case SqlObjectType.SqlStoredProcedure:
                case SqlObjectType.SqlTableValuedFunction:
                case SqlObjectType.View:
                case SqlObjectType.SqlDmlTrigger:
                    return true;
            }

            return false;
        }
    }
}
