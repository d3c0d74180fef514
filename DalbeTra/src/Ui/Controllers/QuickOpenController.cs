/*
 * Filters a fixed, sorted list of database objects as the user types into a quick-open view, and
 * hands the chosen object's identifier back to the caller. The constructor keeps only functions,
 * stored procedures, table-valued functions, tables and views, ordered by schema and then by
 * object name. BindView must run before any search, because searches read the view's state. Each
 * text change restarts a 200 ms timer, so only the last pattern in a burst of typing is searched.
 * Toggling the specific-objects filter searches at once and saves the choice into the shared
 * Settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalbeTra.Model;
using DalbeTra.Ui.Views;
using DalbeTra.Utilities;

namespace DalbeTra.Ui.Controllers
{
    public class QuickOpenController
    {
        private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(200);

        private readonly Settings settings;
        private IQuickOpen view;
        private SqlObject[] sqlObjects;
        private System.Windows.Threading.DispatcherTimer pendingSearch;

        public QuickOpenController(IEnumerable<SqlObject> sqlObjects, Settings settings)
        {
            this.settings = settings;
            bool IsValid(SqlObject item)
                => item.Type switch
                {
                    SqlObjectType.SqlScalarFunction => true,
                    SqlObjectType.SqlStoredProcedure => true,
                    SqlObjectType.SqlTableValuedFunction => true,
                    SqlObjectType.Table => true,
                    SqlObjectType.View => true,
                    _ => false,
                };
            this.sqlObjects = sqlObjects
                .Where(IsValid)
                .OrderBy(d => d.Identifier.SchemaName)
                .ThenBy(d => d.Identifier.ObjectName)
                .ToArray();
        }

        /// <summary>
        /// Brackets are removed and the text is split on spaces, with empty pieces dropped, so
        /// "[dbo].[Cust Ord]" becomes "dbo.Cust" and "Ord". Text made only of brackets gives an
        /// empty array, and an empty array matches every object.
        /// </summary>
        public static string[] ParseSearchPattern(string searchPattern)
            => searchPattern.Replace("[", "").Replace("]", "").Split
                (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        public void BindView(IQuickOpen quickOpenView, Action<Identifier> editObject)
        {
            view = quickOpenView;
            view.ShowCyratiaObjects = settings.ShowCyratiaSpecificObjects;
            view.ShowCyratiaObjectsChanged += OnShowCyratiaObjectsChanged;
            view.ItemChoosen += m => editObject(m.Identifier);
            view.SearchPatternChange += OnSearchPatternChange;
        }

        private IEnumerable<SqlObject> Search(string[] searchParts)
        {
            // The flag is read once per call, so a later toggle needs a new search;
            // OnShowCyratiaObjectsChanged starts one.
            bool showCyratiaObjects = view.ShowCyratiaObjects;

            // The query is lazy: filtering runs when the view enumerates the result. Because it
            // only filters, results keep the schema-then-name order set in the constructor.
            return sqlObjects
                .Where(w => showCyratiaObjects || !w.IsCyratiaSpecific)
                .Where(sqlObject =>
            {
                string name = sqlObject.Identifier.Name;

                // Parts must appear in the name in the given order, ignoring case, and each is
                // searched from the end of the previous match. For parts "cust" and "ord",
                // "CustomerOrders" matches (at 0, then at 8). "OrderCustomer" fails because no
                // "ord" follows position 9.
                int index = 0;
                foreach(string part in searchParts)
                {
                    index = name.IndexOf(part, index, StringComparison.InvariantCultureIgnoreCase);
                    if(index == -1)
                        return false;

                    index += part.Length;
                }

                return true;
            });
        }

        private void OnShowCyratiaObjectsChanged()
        {
            settings.ShowCyratiaSpecificObjects = view.ShowCyratiaObjects;
            StartPendingSearch(TimeSpan.Zero);
        }

        private void OnSearchPatternChange()
            => StartPendingSearch(SearchDelay);

        private void StartPendingSearch(TimeSpan searchDelay)
        {
            // The trimmed pattern is captured now, so the delayed search uses the text as it was
            // when scheduled. Blank text only cancels a pending search and leaves the shown result
            // as it is.
            string searchPattern = view.SearchText?.Trim();
            if(string.IsNullOrEmpty(searchPattern))
            {
                StopPendingSearch();
                return;
            }

            StopPendingSearch();
            // Stopping the old timer first means at most one search is pending. Clearing the field
            // inside the callback marks that nothing is pending once the search has run.
            pendingSearch = DispatcherUtil.DispatchWithDelay(searchDelay, () =>
            {
                pendingSearch = null;
                string [] searchParts = ParseSearchPattern(searchPattern);
                IEnumerable<SqlObject> result = Search(searchParts);
                view.SetResult(result);
            });
        }

        private void StopPendingSearch()
        {
            pendingSearch?.Stop();
            pendingSearch = null;
        }
    }
}
