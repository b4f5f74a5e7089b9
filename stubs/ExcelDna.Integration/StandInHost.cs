// The stand-in's host API (not part of Excel-DNA): what the Excel process does around an add-in,
// for the program that plays Excel (stubs/ExcelHost): see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration.Rtd;
using Microsoft.Office.Interop.Excel;

namespace ExcelDna.Integration
{
    public static class StandInHost
    {
        /// <summary>The one Excel application: workbook "Book1" with "Sheet1".</summary>
        public static Application Application => Engine.App;

        /// <summary>Where errors of queued macros and calls of VBA macros are reported.</summary>
        public static TextWriter Log
        {
            get => Engine.Log;
            set => Engine.Log = value;
        }

        /// <summary>Registers the public static [ExcelFunction] methods of the public types; returns their Excel names.</summary>
        public static IList<string> RegisterFunctions(Assembly assembly)
        {
            var names = new List<string>();
            foreach (var type in Types(assembly).Where(t => Loads(() => t.IsVisible)))
            foreach (var method in Loads(() => type.GetMethods(BindingFlags.Public | BindingFlags.Static)) ?? new MethodInfo[0])
            {
                var attribute = method.GetCustomAttribute<ExcelFunctionAttribute>();
                if (attribute == null) continue;
                var name = attribute.Name ?? method.Name;
                lock (Engine.Sync) Engine.Functions[name] = method;
                names.Add(name);
            }
            return names;
        }

        /// <summary>Registers the ExcelRtdServer classes under their full type names (their ProgIds).</summary>
        public static IList<string> RegisterRtdServers(Assembly assembly)
        {
            var names = new List<string>();
            foreach (var type in Types(assembly).Where(t => Loads(() => !t.IsAbstract && typeof(ExcelRtdServer).IsAssignableFrom(t))))
            {
                lock (Engine.Sync) Engine.RtdTypes[type.FullName] = type;
                names.Add(type.FullName);
            }
            return names;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>A question about a type, false (or null) when the type cannot be loaded (as Mono's WPF types).</summary>
        private static T Loads<T>(Func<T> question)
        {
            try
            {
                return question();
            }
            catch (TypeLoadException)
            {
                return default;
            }
        }

        /// <summary>Selects a cell (and its sheet), e.g. "B2" or "Sheet1!B2".</summary>
        public static Range Select(string address)
        {
            var range = Engine.ResolveRange(Engine.ActiveSheet(), new object[] { address });
            range.Sheet.Book.Active = range.Sheet;
            Engine.App.Active = range.Sheet.Book;
            return Engine.App.Selected = new Range(range.Sheet, new Rect(range.Row, range.Column, range.Row, range.Column));
        }

        /// <summary>
        /// Types into the cells as a user does: a value, or "=formula"; with asArray, as an array
        /// formula over the range (Ctrl+Shift+Enter, so without FormulaArray's 255-character limit).
        /// </summary>
        public static void Enter(string address, string text, bool asArray)
        {
            var range = Engine.ResolveRange(Engine.ActiveSheet(), new object[] { address });
            Select(address);
            if (asArray) Engine.SetArray(range.Sheet, range.Area, text, false);
            else Engine.SetValues(range.Sheet, range.Area, text);
        }

        /// <summary>Clicks the hyperlink of a cell: the sheet's FollowHyperlink event.</summary>
        public static void FollowHyperlink(string address)
        {
            var range = Engine.ResolveRange(Engine.ActiveSheet(), new object[] { address });
            var link = Engine.Links(range).FirstOrDefault() ?? throw new InvalidOperationException("No hyperlink in " + address);
            range.Sheet.Follow(link);
        }

        /// <summary>The cells of the sheet that hold a value or a formula, by row then column.</summary>
        public static IList<Range> UsedCells(Worksheet sheet)
        {
            lock (Engine.Sync)
                return sheet.Store.Where(kv => kv.Value.HasContent)
                    .Select(kv => new Rect((int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF), (int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF)))
                    .OrderBy(r => r.R1).ThenBy(r => r.C1).Select(r => new Range(sheet, r)).ToList();
        }

        /// <summary>
        /// Runs the queued macros (QueueAsMacro) and recalculates the cells whose RTD topics or
        /// observables changed, until none is left (at most limit steps); returns the steps done.
        /// </summary>
        public static int RunPendingWork(int limit = 10000) => Engine.RunPending(limit);

        /// <summary>Waits until a macro is queued or a topic changes, or the time is up.</summary>
        public static bool WaitForWork(int millisecondsTimeout) => Engine.WaitForWork(millisecondsTimeout);
    }
}
