// Stand-in for Windows UI Automation (System.Windows.Automation from UIAutomationClient and
// UIAutomationTypes), which this machine lacks: only the members Recorder and RecordSelfTest call.
// It keeps the handlers it is given and sees no other program's windows: its desktop holds this
// process's own visible forms and their controls. Focus, value and invoke calls act on those
// controls and raise the kept handlers, as UI Automation does.
namespace System.Windows.Automation
{
    internal enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }

    internal sealed class AutomationProperty { }
    internal sealed class AutomationEvent { }
    internal sealed class AutomationPattern { }

    internal sealed class ControlType
    {
        public static readonly ControlType Button = new("ControlType.Button"), Edit = new("ControlType.Edit"),
            Window = new("ControlType.Window");
        internal static readonly ControlType Pane = new("ControlType.Pane");
        private ControlType(string name) => ProgrammaticName = name;
        public string ProgrammaticName { get; }
    }

    internal class Condition { }

    internal sealed class PropertyCondition(AutomationProperty property, object value) : Condition
    {
        internal bool Matches(AutomationElement e) =>
            Equals(property == AutomationElement.NameProperty ? e.Current.Name
                : property == AutomationElement.ControlTypeProperty ? e.Current.ControlType : null, value);
    }

    internal sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new(), ControlTypeProperty = new();
        public static AutomationElement RootElement { get; } = new(null);
        internal readonly Control? Control;            // null: the desktop
        internal AutomationElement(Control? control) => Control = control;

        public AutomationElementInformation Current => new(Control);

        public readonly struct AutomationElementInformation(Control? c)
        {
            public string Name => c is null ? "" : c.AccessibleName ?? (c is TextBoxBase ? "" : c.Text);
            public int ProcessId => Environment.ProcessId;
            public ControlType ControlType => c switch
            {
                Form => ControlType.Window, Button => ControlType.Button, TextBoxBase => ControlType.Edit,
                _ => ControlType.Pane
            };
            public bool IsPassword => c is TextBox { UseSystemPasswordChar: true } or TextBox { PasswordChar: not '\0' };
        }

        internal IEnumerable<AutomationElement> Children =>
            (Control is null ? Application.OpenForms.Cast<Control>() : Control.Controls.Cast<Control>())
            .Where(c => c.Visible).Select(c => new AutomationElement(c)).ToList();

        public AutomationElement? FindFirst(TreeScope scope, Condition condition)
        {
            // Any condition other than a PropertyCondition throws InvalidCastException here; UI
            // Automation also accepts AND, OR, NOT and true conditions.
            if ((scope & TreeScope.Element) != 0 && ((PropertyCondition)condition).Matches(this)) return this;
            if ((scope & (TreeScope.Children | TreeScope.Descendants)) == 0) return null;
            foreach (var child in Children)
            {
                var found = child.FindFirst((scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element, condition);
                if (found is not null) return found;
            }
            return null;
        }

        public object GetCurrentPattern(AutomationPattern pattern) =>
            pattern == InvokePattern.Pattern && Control is Button ? new InvokePattern(this)
            : pattern == ValuePattern.Pattern && Control is TextBoxBase ? new ValuePattern(this)
            : throw new InvalidOperationException("Unsupported pattern.");

        public void SetFocus()
        {
            if (Control is Form f) f.Activate(); else Control?.Focus();
            // Handlers run on the calling thread and only when SetFocus is called. UI Automation
            // delivers focus events on its own thread and for every focus change, user clicks
            // included.
            foreach (var h in Automation.Kept<AutomationFocusChangedEventHandler>(this, null))
                h(this, new AutomationFocusChangedEventArgs());
        }
    }

    internal sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new();
        public AutomationElement? GetParent(AutomationElement e) =>
            e.Control is null ? null : e.Control.Parent is { } p ? new AutomationElement(p) : AutomationElement.RootElement;
    }

    internal sealed class InvokePattern(AutomationElement element)
    {
        public static readonly AutomationPattern Pattern = new();
        public static readonly AutomationEvent InvokedEvent = new();
        public void Invoke()
        {
            foreach (var h in Automation.Kept<AutomationEventHandler>(element, InvokedEvent)) h(element, new AutomationEventArgs());
            ((Button)element.Control!).PerformClick();
        }
    }

    internal sealed class ValuePattern(AutomationElement element)
    {
        public static readonly AutomationPattern Pattern = new();
        public static readonly AutomationProperty ValueProperty = new();
        public ValuePatternInformation Current => new(element.Control!.Text);
        public readonly struct ValuePatternInformation(string value) { public string Value => value; }
        public void SetValue(string value)
        {
            element.Control!.Text = value;
            // Only SetValue raises the value change here; typing into the box raises nothing,
            // unlike UI Automation.
            foreach (var h in Automation.Kept<AutomationPropertyChangedEventHandler>(element, ValueProperty))
                h(element, new AutomationPropertyChangedEventArgs(value));
        }
    }

    internal delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);
    internal delegate void AutomationEventHandler(object sender, AutomationEventArgs e);
    internal delegate void AutomationPropertyChangedEventHandler(object sender, AutomationPropertyChangedEventArgs e);

    internal class AutomationEventArgs : EventArgs { }
    internal sealed class AutomationFocusChangedEventArgs : AutomationEventArgs { }
    internal sealed class AutomationPropertyChangedEventArgs(object newValue) : AutomationEventArgs
    {
        public object NewValue => newValue;
    }

    internal static class Automation
    {
        // (handler, what it listens to: an event, a property or null for focus, under which element and scope)
        private static readonly List<(Delegate Handler, object? What, AutomationElement? Under, TreeScope Scope)> kept = [];

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        { lock (kept) kept.Add((eventHandler, null, null, TreeScope.Subtree)); }

        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope,
            AutomationEventHandler eventHandler)
        { lock (kept) kept.Add((eventHandler, eventId, element, scope)); }

        public static void AddAutomationPropertyChangedEventHandler(AutomationElement element, TreeScope scope,
            AutomationPropertyChangedEventHandler eventHandler, params AutomationProperty[] properties)
        { lock (kept) foreach (var p in properties) kept.Add((eventHandler, p, element, scope)); }

        public static void RemoveAllEventHandlers() { lock (kept) kept.Clear(); }

        /// <summary>The kept handlers listening to <paramref name="what"/> (null: focus) whose element and
        /// scope hold <paramref name="source"/>.</summary>
        internal static List<T> Kept<T>(AutomationElement source, object? what) where T : Delegate
        {
            lock (kept) return [.. kept.Where(k => k.What == what && (k.Under is null || Holds(k.Under, k.Scope, source)))
                .Select(k => k.Handler).OfType<T>()];
        }

        private static bool Holds(AutomationElement under, TreeScope scope, AutomationElement e)
        {
            int depth = 0;
            for (var x = e; x is not null; x = TreeWalker.ControlViewWalker.GetParent(x), depth++)
                if (x.Control == under.Control)
                    return (scope & (depth == 0 ? TreeScope.Element
                        : depth == 1 ? TreeScope.Children | TreeScope.Descendants : TreeScope.Descendants)) != 0;
            return false;
        }
    }
}
