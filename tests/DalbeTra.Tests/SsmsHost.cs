/*
 * Test doubles for the UI side of the controller. InlineContext runs posted callbacks on the
 * caller's own thread, and RecordingUiFactory keeps what it is handed. FakeQuickOpen's Search and
 * Toggle set a property, raise the matching event, then pump the WPF dispatcher until the
 * controller calls SetResult or a one-second timer fires. The returned list holds object names,
 * and null means no result arrived in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DalbeTra.Model;
using DalbeTra.Ui;
using DalbeTra.Ui.ViewModels;
using DalbeTra.Ui.Views;

namespace DalbeTra.Tests
{
    /// <summary>The UI thread's context inside SSMS: here posted work runs at once.</summary>
    internal sealed class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// The callback runs synchronously before Post returns, so continuations posted to this
        /// context run inline on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }

    /// <summary>Records what the controller hands the UI (UiFactory needs the running package).</summary>
    internal sealed class RecordingUiFactory : IUiFactory
    {
        /// <summary>
        /// Messages keeps each OpenMessageBox text in call order.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Objects and EditObject keep the arguments of the last OpenQuickEdit, so a test can
        /// inspect the list or call the edit action itself.
        /// </summary>
        public IEnumerable<SqlObject> Objects;
        public Action<Identifier> EditObject;

        public void OpenQuickEdit(IEnumerable<SqlObject> objects, Action<Identifier> editObject)
        {
            Objects = objects;
            EditObject = editObject;
        }

        /// <summary>
        /// A test path that reaches the assistant window fails with this exception.
        /// </summary>
        public BrowserViewModel OpenAssistantWindow() => throw new NotSupportedException();

        public void OpenMessageBox(string message) => Messages.Add(message);
    }

    /// <summary>The quick-open box as the controller sees it (the Windows Forms box needs VS theme colours).</summary>
    internal sealed class FakeQuickOpen : IQuickOpen
    {
        /// <summary>
        /// The frame of the Pump call in progress; SetResult ends it.
        /// </summary>
        private DispatcherFrame frame;

        public string SearchText { get; set; }
        public bool ShowCyratiaObjects { get; set; }
        public List<string> Result { get; private set; }

        public event Action<SqlObject> ItemChoosen;
        public event Action SearchPatternChange;
        public event Action ShowCyratiaObjectsChanged;

        public void SetResult(IEnumerable<SqlObject> result)
        {
            // Only names are kept, so tests compare plain strings.
            Result = result.Select(o => o.Identifier.Name).ToList();
            frame.Continue = false;
        }

        public List<string> Search(string text)
        {
            SearchText = text;
            return Pump(SearchPatternChange);
        }

        public List<string> Toggle()
        {
            ShowCyratiaObjects = !ShowCyratiaObjects;
            return Pump(ShowCyratiaObjectsChanged);
        }

        public void Choose(SqlObject sqlObject) => ItemChoosen?.Invoke(sqlObject);

        /// <summary>Runs the dispatcher until a result arrives, or for a second.</summary>
        private List<string> Pump(Action raise)
        {
            // Result is cleared so a value from an earlier call cannot pass as this call's answer.
            Result = null;
            frame = new DispatcherFrame();
            var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timeout.Tick += (s, e) => frame.Continue = false;
            timeout.Start();
            // The event is raised after the frame and timer exist, so a SetResult made inside the
            // handler still has a frame to stop.
            raise();
            // Blocks while processing dispatcher work until Continue turns false, either from
            // SetResult or from the timer tick.
            Dispatcher.PushFrame(frame);
            timeout.Stop();
            return Result;
        }
    }
}
