/*
 * Opens the add-in's windows: quick edit over a list of objects with a callback that edits the
 * chosen identifier, the assistant window returning its view model, and message boxes.
 */
using System;
using System.Collections.Generic;
using DalbeTra.Model;
using DalbeTra.Ui.ViewModels;

namespace DalbeTra.Ui
{
    public interface IUiFactory
    {
        void OpenQuickEdit(IEnumerable<SqlObject> objects, Action<Identifier> editObject);
        BrowserViewModel OpenAssistantWindow();
        void OpenMessageBox(string message);
    }
}
