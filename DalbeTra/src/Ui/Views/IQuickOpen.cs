/*
 * A quick-open view. It exposes the search text and the Cyratia-objects toggle, takes a list of
 * results, and raises events when an item is chosen, the pattern changes or the toggle changes.
 */
using DalbeTra.Model;
using System;
using System.Collections.Generic;

namespace DalbeTra.Ui.Views
{
    public interface IQuickOpen
    {
        string SearchText { get; }
        void SetResult(IEnumerable<SqlObject> result);

        event Action<SqlObject> ItemChoosen;
        event Action SearchPatternChange;
        event Action ShowCyratiaObjectsChanged;

        bool ShowCyratiaObjects { get; set; }
    }
}
