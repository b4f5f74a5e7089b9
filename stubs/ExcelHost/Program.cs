// The example that plays Excel for the add-in (see README): it does the Excel process's part and no
// more. It points the configuration at the add-in's OpenApi-AddIn.xll.config, loads ZenreVex.dll,
// registers its functions and RTD servers, calls AutoOpen, creates the ribbon from the .dna file's
// <CustomUI> and calls its onLoad, then reads commands from standard input (see Usage).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal static class Program
    {
        private const string Usage = @"commands:
  set A1 <value or =formula>      type into a cell (Sheet1!A1 works too)
  array A1:C3 =formula            enter an array formula (Ctrl+Shift+Enter)
  select A1                       make A1 the active cell
  click A1                        follow the hyperlink in A1
  press <controlId> [itemId]      press a ribbon button, toggle button or drop-down item
  sheet                           print the active sheet's cells
  wait [seconds]                  run queued macros and RTD updates for the time given, or until idle (1 s, at most 10 s)
  login <user> <password>         sign in, as the login window's browser would
  quit";

        private static Ribbon _ribbon;

        [STAThread]
        private static int Main(string[] args)
        {
            var dll = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenreVex.dll"));
            var folder = Path.GetDirectoryName(dll);
            var dna = Directory.GetFiles(folder, "*.dna").OrderBy(f => f).FirstOrDefault();
            // Excel-DNA's add-in "X.xll" reads "X.xll.config"; it must be in place before anything reads configuration.
            var config = dna == null ? null : Path.ChangeExtension(dna, ".xll.config");
            if (config != null && File.Exists(config))
            {
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
                // Mono does not read APP_CONFIG_FILE; it reads its own copy of the setup information.
                var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
                if (setup?.GetValue(AppDomain.CurrentDomain) is AppDomainSetup information) information.ConfigurationFile = config;
            }
            Console.WriteLine($"add-in {dll}\nconfiguration {(File.Exists(config) ? config : "(none)")}");

            var assembly = Assembly.LoadFrom(dll);
            Console.WriteLine("functions: " + string.Join(", ", StandInHost.RegisterFunctions(assembly)));
            Console.WriteLine("RTD servers: " + string.Join(", ", StandInHost.RegisterRtdServers(assembly)));
            var types = Types(assembly);
            foreach (var type in types.Where(t => Is(t, typeof(IExcelAddIn))))
                Try("AutoOpen", () => ((IExcelAddIn)Activator.CreateInstance(type)).AutoOpen());
            var ribbonType = types.FirstOrDefault(t => Is(t, typeof(ExcelRibbon)));
            var customUi = dna == null ? null : XDocument.Load(dna).Descendants().FirstOrDefault(e => e.Name.LocalName == "CustomUI")?.Elements().FirstOrDefault();
            if (ribbonType != null && customUi != null)
            {
                ExcelRibbon instance = null;
                Try("creating " + ribbonType.Name, () => instance = (ExcelRibbon)Activator.CreateInstance(ribbonType));
                _ribbon = new Ribbon(instance, customUi);
                _ribbon.Load();
            }
            StandInHost.RunPendingWork();
            _ribbon?.Refresh();

            var echo = Console.IsInputRedirected;
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            Console.WriteLine(Usage);
            while (true)
            {
                string line;
                try
                {
                    if (!lines.TryTake(out line, 50))
                    {
                        if (lines.IsCompleted) break;
                        Forms.Pump();
                        continue;
                    }
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                if (echo) Console.WriteLine("> " + line);
                if (line.Trim() == "quit") break;
                Try(line.Trim().Split(' ')[0], () => Execute(line.Trim()));
                StandInHost.RunPendingWork();
                _ribbon?.Refresh();
            }
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        private static void Execute(string line)
        {
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException("missing argument\n" + Usage);
            var sheet = (Worksheet)StandInHost.Application.ActiveSheet;
            switch (parts[0])
            {
                case "set":
                    StandInHost.Enter(Arg(1), parts.Length > 2 ? parts[2] : "", false);
                    break;
                case "array":
                    StandInHost.Enter(Arg(1), Arg(2), true);
                    break;
                case "select":
                    StandInHost.Select(Arg(1));
                    break;
                case "click":
                    StandInHost.FollowHyperlink(Arg(1));
                    break;
                case "press":
                    if (_ribbon == null) throw new InvalidOperationException("the add-in has no ribbon");
                    _ribbon.Press(Arg(1), parts.Length > 2 ? parts[2] : null);
                    break;
                case "sheet":
                    Console.WriteLine($"[{sheet.Application.ActiveWorkbook.Name}]{sheet.Name}, active cell {StandInHost.Application.ActiveCell.get_Address(false, false)}");
                    foreach (var cell in StandInHost.UsedCells(sheet))
                    {
                        var formula = cell.HasArray ? "   {" + cell.FormulaArray + "}" : cell.HasFormula ? "   [" + cell.Formula + "]" : "";
                        Console.WriteLine($"  {cell.get_Address(false, false)}: {cell.Text}{formula}");
                    }
                    break;
                case "wait":
                    Wait(parts.Length > 1 ? double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : (double?)null);
                    break;
                case "login":
                    Login.SignIn(Arg(1), Arg(2));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>Runs queued work for the given time, or until nothing has come for a second (at most 10 seconds).</summary>
        private static void Wait(double? seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds ?? 10);
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < end && (seconds != null || DateTime.UtcNow - quietSince < TimeSpan.FromSeconds(1)))
            {
                if (StandInHost.RunPendingWork() > 0)
                {
                    quietSince = DateTime.UtcNow;
                    _ribbon?.Refresh();
                }
                Forms.Pump();
                StandInHost.WaitForWork(50);
            }
        }

        /// <summary>Runs an add-in call; an exception is reported as Excel would show it, and the host goes on.</summary>
        private static void Try(string what, System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine($"error in {what}: {e.GetType().FullName}: {e.Message}");
            }
        }

        /// <summary>A class of the given kind; a type that does not load (WPF under Mono) is none.</summary>
        private static bool Is(Type type, Type kind)
        {
            try
            {
                return !type.IsAbstract && kind.IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static List<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes().ToList();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToList();
            }
        }

        /// <summary>Lets the add-in's open WinForms windows work between commands (under Xvfb).</summary>
        internal static class Forms
        {
            private static bool _broken;

            internal static void Pump()
            {
                if (_broken) return;
                try
                {
                    if (System.Windows.Forms.Application.OpenForms.Count > 0) System.Windows.Forms.Application.DoEvents();
                }
                catch (Exception)
                {
                    _broken = true;
                }
            }
        }

        /// <summary>The ribbon: its XML, and its callbacks called by name on the ExcelRibbon object.</summary>
        private sealed class Ribbon : IRibbonUI
        {
            private readonly object _target;
            private readonly XElement _xml;
            private readonly List<Control> _controls;
            private readonly HashSet<string> _invalid = new HashSet<string>();
            private bool _all = true;

            internal Ribbon(object target, XElement xml)
            {
                _target = target;
                _xml = xml;
                // Tabs, groups and items are left out here, so their get callbacks, such as a
                // group's getLabel or getVisible, are never called. Excel does call them.
                _controls = xml.Descendants().Where(e => e.Attribute("id") != null && !new[] { "tab", "group", "item" }.Contains(e.Name.LocalName))
                    .Select(e => new Control(e)).ToList();
                Console.WriteLine("ribbon controls:");
                foreach (var c in _controls)
                    Console.WriteLine($"  {c.Id} ({c.Kind}) \"{(string)c.Xml.Attribute("label")}\"" +
                                      (c.Items.Count > 0 ? " items: " + string.Join(", ", c.Items.Select(i => i.Id)) : ""));
            }

            internal void Load()
            {
                if (_target == null) return;
                var onLoad = (string)_xml.Attribute("onLoad");
                if (onLoad != null) Call(onLoad, this);
                // Of the COM add-in events, only OnStartupComplete is raised here, with an empty
                // array. Excel also calls OnConnection when it loads a COM add-in, before
                // OnStartupComplete.
                Try("OnStartupComplete", () =>
                {
                    var custom = (Array)new object[0];
                    ((ExcelRibbon)_target).OnStartupComplete(ref custom);
                });
            }

            public void Invalidate()
            {
                lock (_invalid) _all = true;
            }

            public void InvalidateControl(string ControlID)
            {
                lock (_invalid) _invalid.Add(ControlID);
            }

            /// <summary>Asks the callbacks of the invalidated controls for their state, as Excel does when it redraws them; prints changes.</summary>
            internal void Refresh()
            {
                if (_target == null) return;
                List<Control> controls;
                lock (_invalid)
                {
                    controls = _controls.Where(c => _all || _invalid.Contains(c.Id)).ToList();
                    _all = false;
                    _invalid.Clear();
                }
                foreach (var c in controls)
                {
                    foreach (var attribute in c.Xml.Attributes().Where(a => a.Name.LocalName.StartsWith("get")))
                    {
                        var name = char.ToLowerInvariant(attribute.Name.LocalName[3]) + attribute.Name.LocalName.Substring(4);
                        var value = Call(attribute.Value, c);
                        c.State[name] = value is bool || value is string || value == null ? value : value.GetType().Name;
                    }
                    var line = string.Join(" ", c.State.Select(kv => $"{kv.Key}={kv.Value ?? "null"}"));
                    if (line != c.Shown && line.Length > 0) Console.WriteLine($"ribbon: {c.Id} {line}");
                    c.Shown = line;
                }
            }

            internal void Press(string id, string item)
            {
                var c = _controls.FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("no ribbon control " + id);
                if (_target == null) throw new InvalidOperationException("the ribbon object could not be created");
                // Only enabled is checked here, so a control hidden through visible="false" or
                // getVisible can still be pressed. In Excel a hidden control cannot be clicked.
                if (c.State.TryGetValue("enabled", out var enabled) && Equals(enabled, false) || (string)c.Xml.Attribute("enabled") == "false")
                    throw new InvalidOperationException(id + " is disabled");
                var onAction = (string)c.Xml.Attribute("onAction") ?? throw new InvalidOperationException(id + " has no onAction");
                switch (c.Kind)
                {
                    case "toggleButton":
                    case "checkBox":
                        var pressed = !(c.State.TryGetValue("pressed", out var p) && Equals(p, true));
                        c.State["pressed"] = pressed;
                        Call(onAction, c, pressed);
                        break;
                    case "dropDown":
                    // A comboBox is handled here like a dropDown: its onAction gets the item id
                    // and index. In Excel a comboBox has no onAction and reports a choice through
                    // onChange with the chosen text.
                    case "comboBox":
                        // Items here come only from the XML. A drop-down filled through
                        // getItemCount and getItemID callbacks has no items, so pressing it always
                        // fails. Excel builds the list from those callbacks.
                        var index = c.Items.FindIndex(i => i.Id == item);
                        if (index < 0) throw new ArgumentException($"{id} has no item {item}: " + string.Join(", ", c.Items.Select(i => i.Id)));
                        c.State["selectedItemId"] = item;
                        Call(onAction, c, item, index);
                        break;
                    default:
                        Call(onAction, c);
                        break;
                }
            }

            private object Call(string callback, params object[] args)
            {
                var method = _target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == callback && m.GetParameters().Length == args.Length);
                if (method == null)
                {
                    Console.WriteLine($"error: the ribbon has no callback {callback} with {args.Length} argument(s)");
                    return null;
                }
                object result = null;
                Try(callback, () => result = method.Invoke(_target, args));
                return result;
            }
        }

        private sealed class Control : IRibbonControl
        {
            internal readonly XElement Xml;
            internal readonly Dictionary<string, object> State = new Dictionary<string, object>();
            internal string Shown;

            internal Control(XElement xml)
            {
                Xml = xml;
                Id = (string)xml.Attribute("id");
            }

            public string Id { get; }
            internal string Kind => Xml.Name.LocalName;
            internal List<Control> Items => Xml.Elements().Where(e => e.Name.LocalName == "item").Select(e => new Control(e)).ToList();
        }
    }
}
