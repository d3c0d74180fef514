/*
 * Stand-in for SSMS's query windows and its EnvDTE automation object (SSMS is the host program).
 * A window keeps its text with one-character line breaks, a caret and a selection. Shell hands out
 * an EnvDTE.DTE, built with DispatchProxy, whose active window is the script factory's active
 * window; positions count as Visual Studio counts them: 1-based, a line break as one character,
 * and GetLines joins lines with CRLF.
 */
using System;
using System.Linq;
using System.Reflection;
using EnvDTE;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public class ScriptWindow
    {
        public ScriptWindow(string text, UIConnectionInfo connectionInfo, string title)
        {
            Text = text;
            ConnectionInfo = connectionInfo;
            Title = title;
        }

        private string text;

        public string Text
        {
            get => text;
            set => text = value.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        public UIConnectionInfo ConnectionInfo { get; }
        public string Title { get; }

        /// <summary>0-based offset of the caret in Text; the selection runs from SelectionStart to it.</summary>
        public int Caret { get; set; }
        public int SelectionStart { get; set; }

        public void SetCaret(int line, int column) => Caret = SelectionStart = Offset(line, column);

        public void Select(int start, int length)
        {
            SelectionStart = start;
            Caret = start + length;
        }

        private int Offset(int line, int column)
            => Lines.Take(line - 1).Sum(l => l.Length + 1) + column - 1;

        private string[] Lines => Text.Split('\n');

        private int Line => Text.Substring(0, Caret).Count(c => c == '\n') + 1;

        private int LineCharOffset => Caret - (Caret == 0 ? 0 : Text.LastIndexOf('\n', Caret - 1) + 1) + 1;

        private string SelectedText
            => Text.Substring(Math.Min(SelectionStart, Caret), Math.Abs(Caret - SelectionStart)).Replace("\n", "\r\n");

        private void Insert(string value)
        {
            int start = Math.Min(SelectionStart, Caret);
            string inserted = value.Replace("\r\n", "\n").Replace('\r', '\n');
            text = text.Substring(0, start) + inserted + text.Substring(Math.Max(SelectionStart, Caret));
            Caret = SelectionStart = start + inserted.Length;
        }

        internal object Document()
        {
            object point = Automation.Create<VirtualPoint>((name, args) => name switch
            {
                "get_Line" => Line,
                "get_LineCharOffset" => LineCharOffset,
                "get_AbsoluteCharOffset" => Caret + 1,
                _ => throw new NotSupportedException(name),
            });
            object selection = Automation.Create<TextSelection>((name, args) =>
            {
                switch (name)
                {
                    case "get_Text": return SelectedText;
                    case "get_ActivePoint": return point;
                    case "SelectAll": Select(0, Text.Length); return null;
                    case "Insert": Insert((string)args[0]); return null;
                    case "MoveTo": SetCaret((int)args[0], (int)args[1]); return null;
                    default: throw new NotSupportedException(name);
                }
            });
            object editPoint = Automation.Create<EditPoint>((name, args) => name switch
            {
                "GetLines" => string.Join("\r\n", Lines.Skip((int)args[0] - 1).Take((int)args[1] - (int)args[0])),
                _ => throw new NotSupportedException(name),
            });
            return Automation.Create<TextDocument>((name, args) => name switch
            {
                "get_Selection" => selection,
                "CreateEditPoint" => editPoint,
                _ => throw new NotSupportedException(name),
            });
        }
    }

    /// <summary>The service provider the package is inside SSMS: it hands out the automation object.</summary>
    public class Shell : IServiceProvider
    {
        public DTE Dte { get; } = Automation.Create<DTE>((name, args) => name switch
        {
            "get_ActiveWindow" => ServiceCache.ScriptFactory.ActiveWindow is { } window
                ? Automation.Create<Window>((n, a) => n == "get_Document"
                    ? Automation.Create<Document>((m, b) => m == "Object" ? window.Document() : throw new NotSupportedException(m))
                    : throw new NotSupportedException(n))
                : null,
            _ => throw new NotSupportedException(name),
        });

        public object GetService(Type serviceType) => serviceType == typeof(DTE) ? Dte : null;
    }

    /// <summary>Implements an automation interface by handing each call, by name, to one function.</summary>
    public class Automation : DispatchProxy
    {
        private Func<string, object[], object> handler;

        public static T Create<T>(Func<string, object[], object> handler)
        {
            object proxy = DispatchProxy.Create<T, Automation>();
            ((Automation)proxy).handler = handler;
            return (T)proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args) => handler(targetMethod.Name, args);
    }
}
