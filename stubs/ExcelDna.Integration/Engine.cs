// Stand-in for Excel itself, behind both Excel-DNA's API and the interop object model: see README.
// One in-memory model of workbooks, sheets and cells (value, formula, array formula); formulas
// "=NAME(args)" call the add-in's registered functions; the macro queue (QueueAsMacro); RTD topics
// and observables whose updates recalculate the cells that use them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration.Rtd;
using Microsoft.Office.Interop.Excel;

namespace ExcelDna.Integration
{
    /// <summary>A 1-based rectangle of cells.</summary>
    internal readonly struct Rect
    {
        internal const int MaxRow = 1048576, MaxColumn = 16384;
        internal static readonly Rect Sheet = new Rect(1, 1, MaxRow, MaxColumn);
        internal readonly int R1, C1, R2, C2;

        internal Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2);
            C1 = Math.Min(c1, c2);
            R2 = Math.Max(r1, r2);
            C2 = Math.Max(c1, c2);
        }

        internal int Rows => R2 - R1 + 1;
        internal int Columns => C2 - C1 + 1;
        internal bool Contains(int r, int c) => R1 <= r && r <= R2 && C1 <= c && c <= C2;
        internal bool Contains(Rect o) => R1 <= o.R1 && o.R2 <= R2 && C1 <= o.C1 && o.C2 <= C2;
        internal bool Intersects(Rect o) => R1 <= o.R2 && o.R1 <= R2 && C1 <= o.C2 && o.C1 <= C2;
    }

    internal sealed class Cell
    {
        internal object Value;
        internal FormulaUnit Unit;
        internal string NumberFormat;
        internal object Alignment, Style;
        internal Hyperlink Link;
        internal HashSet<XlErrorChecks> Ignored;

        internal bool HasContent => Value != null || Unit != null;

        internal bool IsEmpty => !HasContent && NumberFormat == null && Alignment == null && Style == null && Link == null &&
                                 (Ignored == null || Ignored.Count == 0);
    }

    /// <summary>A formula: of one cell, or an array formula over a rectangle.</summary>
    internal sealed class FormulaUnit
    {
        internal Worksheet Sheet;
        internal Rect Area;
        internal bool IsArray, Alive = true, Dirty;
        internal string Text;
        internal Node Ast;
        internal List<Node> Refs;
        internal HashSet<Feed> Feeds = new HashSet<Feed>();
    }

    /// <summary>An RTD topic or an observable: a value and the formulas that read it.</summary>
    internal sealed class Feed
    {
        internal readonly HashSet<FormulaUnit> Callers = new HashSet<FormulaUnit>();
        internal object Value = ExcelError.ExcelErrorNA;
        internal Action OnRelease;
        internal bool Released, Completed;
    }

    /// <summary>A parsed formula: 'v' literal value, 'r' reference, 'f' function call, 'm' omitted argument.</summary>
    internal sealed class Node
    {
        internal char Kind;
        internal object Value;
        internal string Name, Book, SheetName;
        internal List<Node> Args;
        internal Rect Area;
    }

    internal static class Engine
    {
        internal static readonly object Sync = new object();
        internal static readonly Application App = new Application();
        internal static TextWriter Log = Console.Out;
        internal static UnhandledExceptionHandler ExceptionHandler;
        internal static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, Type> RtdTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ExcelRtdServer> Servers = new Dictionary<string, ExcelRtdServer>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Feed> Observed = new Dictionary<string, Feed>();
        private static readonly ConcurrentQueue<ExcelAction> Macros = new ConcurrentQueue<ExcelAction>();
        private static readonly HashSet<Feed> Pending = new HashSet<Feed>();
        private static readonly AutoResetEvent Signal = new AutoResetEvent(false);
        private static readonly object Omitted = new object();
        [ThreadStatic] private static Stack<Frame> _frames;
        [ThreadStatic] private static int _depth;

        static Engine()
        {
            App.Selected = new Range(App.Active.Active, new Rect(1, 1, 1, 1));
        }

        private sealed class Frame
        {
            internal FormulaUnit Unit;
            internal readonly HashSet<Feed> Feeds = new HashSet<Feed>();
        }

        private sealed class Batch
        {
            internal readonly List<FormulaUnit> Recalc = new List<FormulaUnit>();
            internal readonly List<Feed> Released = new List<Feed>();
        }

        private sealed class RefValue
        {
            internal Worksheet Sheet;
            internal Rect Area;
        }

        private sealed class Failed
        {
            internal ExcelError Error;
        }

        // ---- sheets, names and addresses ----

        internal static Worksheet ActiveSheet() => App.Active.Active;

        internal static IEnumerable<Worksheet> AllSheets() => App.Books.SelectMany(b => b.Sheets);

        internal static Worksheet SheetById(IntPtr id) => AllSheets().FirstOrDefault(s => s.Id == id);

        /// <summary>"[Book]Sheet" or a sheet of the active workbook.</summary>
        internal static Worksheet FindSheet(string name)
        {
            var book = App.Active;
            if (name.StartsWith("[") && name.IndexOf(']') > 0)
            {
                book = App.Books.FirstOrDefault(b => Same(b.Name, name.Substring(1, name.IndexOf(']') - 1)));
                name = name.Substring(name.IndexOf(']') + 1);
            }
            return book?.Sheets.FirstOrDefault(s => Same(s.Name, name));
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static T Pick<T>(List<T> items, object index, Func<T, string> name)
        {
            var found = index is string s ? items.FirstOrDefault(i => Same(name(i), s))
                : index is IConvertible n && Convert.ToInt32(n) is var k && k >= 1 && k <= items.Count ? items[k - 1] : default;
            return found != null ? found : throw ComError("Subscript out of range", unchecked((int)0x8002000B));
        }

        internal static COMException ComError(string message, int hresult = unchecked((int)0x800A03EC)) => new COMException(message, hresult);

        internal static int Int(object[] args, int i) => i < args.Length && args[i] != null ? Convert.ToInt32(args[i]) : 0;

        internal static string ColumnName(int column)
        {
            var name = "";
            for (; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        private static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        internal static string Address(Rect r, bool rowAbsolute, bool columnAbsolute, bool a1)
        {
            string One(int row, int column) => a1
                ? (columnAbsolute ? "$" : "") + ColumnName(column) + (rowAbsolute ? "$" : "") + row
                : "R" + row + "C" + column;
            return r.Rows == 1 && r.Columns == 1 ? One(r.R1, r.C1) : One(r.R1, r.C1) + ":" + One(r.R2, r.C2);
        }

        private static readonly Regex AddressRx = new Regex(
            @"^(?:(?:'(?<q>(?:[^']|'')+)'|(?<u>[^!']+))!)?\$?(?<c1>[A-Za-z]{1,3})\$?(?<r1>[0-9]+)(?::\$?(?<c2>[A-Za-z]{1,3})\$?(?<r2>[0-9]+))?$");

        /// <summary>Range[address] or Range[cell1, cell2], where a cell is an address or a Range.</summary>
        internal static Range ResolveRange(Worksheet sheet, object[] args)
        {
            Range One(object o)
            {
                if (o is Range range) return range;
                var m = AddressRx.Match(((string)o).Trim());
                if (!m.Success) throw ComError("Method 'Range' of object failed");
                var named = m.Groups["q"].Success ? m.Groups["q"].Value.Replace("''", "'") : m.Groups["u"].Success ? m.Groups["u"].Value : null;
                var target = named == null ? sheet : FindSheet(named) ?? throw ComError("Method 'Range' of object failed");
                int r1 = int.Parse(m.Groups["r1"].Value), c1 = ColumnNumber(m.Groups["c1"].Value);
                return new Range(target, m.Groups["r2"].Success
                    ? new Rect(r1, c1, int.Parse(m.Groups["r2"].Value), ColumnNumber(m.Groups["c2"].Value))
                    : new Rect(r1, c1, r1, c1));
            }
            var first = One(args[0]);
            if (args.Length < 2 || args[1] == null) return first;
            var second = One(args[1]);
            return new Range(first.Sheet, new Rect(Math.Min(first.Area.R1, second.Area.R1), Math.Min(first.Area.C1, second.Area.C1),
                Math.Max(first.Area.R2, second.Area.R2), Math.Max(first.Area.C2, second.Area.C2)));
        }

        // ---- cells ----

        private static long Key(int r, int c) => ((long)r << 16) | (uint)c;

        private static Cell Get(Worksheet s, int r, int c) => s.Store.TryGetValue(Key(r, c), out var cell) ? cell : null;

        private static Cell GetOrAdd(Worksheet s, int r, int c)
        {
            if (!s.Store.TryGetValue(Key(r, c), out var cell)) s.Store[Key(r, c)] = cell = new Cell();
            return cell;
        }

        private static void Tidy(Worksheet s, int r, int c)
        {
            if (Get(s, r, c)?.IsEmpty == true) s.Store.Remove(Key(r, c));
        }

        /// <summary>The stored cells inside the area, by row then column.</summary>
        private static List<(int R, int C, Cell Cell)> Stored(Worksheet s, Rect area) =>
            s.Store.Select(kv => (R: (int)(kv.Key >> 16), C: (int)(kv.Key & 0xFFFF), Cell: kv.Value))
                .Where(x => area.Contains(x.R, x.C)).OrderBy(x => x.R).ThenBy(x => x.C).ToList();

        internal static void Track(Range range)
        {
            lock (Sync)
            {
                var live = range.Sheet.Live;
                live.Add(new WeakReference<Range>(range));
                if (live.Count >= 1024 && (live.Count & (live.Count - 1)) == 0) live.RemoveAll(w => !w.TryGetTarget(out _));
            }
        }

        internal static object ValueAt(Worksheet s, int r, int c)
        {
            lock (Sync) return Get(s, r, c)?.Value;
        }

        internal static Cell Peek(Worksheet s, Rect area)
        {
            lock (Sync) return Get(s, area.R1, area.C1);
        }

        /// <summary>What a cell shows.</summary>
        internal static string Text(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "TRUE" : "FALSE";
                case double d: return d.ToString(Math.Abs(d) < 1e11 && d == Math.Round(d) ? "0" : "G10", CultureInfo.InvariantCulture);
                case ExcelError e:
                    // Errors other than #N/A, #NAME? and #REF! all show as "#VALUE!" in this stub,
                    // unlike Excel, which shows each error's own text, such as "#DIV/0!".
                    return e == ExcelError.ExcelErrorNA ? "#N/A" : e == ExcelError.ExcelErrorName ? "#NAME?" : e == ExcelError.ExcelErrorRef ? "#REF!" : "#VALUE!";
                default: return value.ToString();
            }
        }

        private static string FormulaText(Cell cell) => cell == null ? "" : cell.Unit != null ? cell.Unit.Text : Text(cell.Value);

        internal static object GetValues(Range range, bool formulas)
        {
            lock (Sync)
            {
                var area = range.Area;
                if (area.Rows == 1 && area.Columns == 1)
                    return formulas ? FormulaText(Get(range.Sheet, area.R1, area.C1)) : Get(range.Sheet, area.R1, area.C1)?.Value;
                var result = Array.CreateInstance(typeof(object), new[] { area.Rows, area.Columns }, new[] { 1, 1 });
                for (var r = area.R1; r <= area.R2; r++)
                for (var c = area.C1; c <= area.C2; c++)
                {
                    var cell = Get(range.Sheet, r, c);
                    result.SetValue(formulas ? FormulaText(cell) : cell?.Value, r - area.R1 + 1, c - area.C1 + 1);
                }
                return result;
            }
        }

        internal static object GetFormulaArray(Range range)
        {
            lock (Sync)
            {
                var cell = Get(range.Sheet, range.Row, range.Column);
                if (cell?.Unit != null && cell.Unit.IsArray && cell.Unit.Area.Contains(range.Area)) return cell.Unit.Text;
                return range.Area.Rows == 1 && range.Area.Columns == 1 ? FormulaText(cell) : null;
            }
        }

        internal static object Has(Range range, Func<Cell, bool> test)
        {
            lock (Sync)
            {
                var areas = range.List ?? new List<Rect> { range.Area };
                var total = areas.Sum(a => (long)a.Rows * a.Columns);
                var count = areas.Sum(a => Stored(range.Sheet, a).Count(x => test(x.Cell)));
                return count == 0 ? false : count == total ? (object)true : DBNull.Value;
            }
        }

        internal static Range UsedRange(Worksheet s)
        {
            lock (Sync)
            {
                var used = s.Store.Where(kv => !kv.Value.IsEmpty).Select(kv => ((int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF))).ToList();
                return used.Count == 0 ? new Range(s, new Rect(1, 1, 1, 1))
                    : new Range(s, new Rect(used.Min(x => x.Item1), used.Min(x => x.Item2), used.Max(x => x.Item1), used.Max(x => x.Item2)));
            }
        }

        internal static Range CurrentArray(Range range)
        {
            lock (Sync)
            {
                var unit = Get(range.Sheet, range.Row, range.Column)?.Unit;
                return unit != null && unit.IsArray ? new Range(range.Sheet, unit.Area) : throw ComError("No array formula at " + range);
            }
        }

        /// <summary>Ctrl+Up from the range's first cell.</summary>
        internal static Range End(Range range, XlDirection direction)
        {
            // The direction argument is ignored and the move is always upward in this stub, unlike
            // Excel's Range.End, which also goes down, left and right.
            lock (Sync)
            {
                bool Full(int row) => Get(range.Sheet, row, range.Column)?.HasContent == true;
                var r = range.Row;
                if (r > 1 && Full(r) && Full(r - 1))
                    while (r > 1 && Full(r - 1)) r--;
                else if (r > 1)
                    for (r--; r > 1 && !Full(r); r--) { }
                return new Range(range.Sheet, new Rect(r, range.Column, r, range.Column));
            }
        }

        internal static Range FormulaCells(Range range)
        {
            lock (Sync)
            {
                var cells = Stored(range.Sheet, range.Area).Where(x => x.Cell.Unit != null).Select(x => new Rect(x.R, x.C, x.R, x.C)).ToList();
                if (cells.Count == 0) throw ComError("No cells were found.");
                return new Range(range.Sheet, new Rect(cells.Min(x => x.R1), cells.Min(x => x.C1), cells.Max(x => x.R1), cells.Max(x => x.C1)),
                    RangeKind.Cells, cells);
            }
        }

        internal static List<Hyperlink> Links(Range range)
        {
            lock (Sync) return Stored(range.Sheet, range.Area).Where(x => x.Cell.Link != null).Select(x => x.Cell.Link).ToList();
        }

        // ---- changing cells ----

        /// <summary>
        /// Changes cells under the lock (contents: array formulas in the area must lie wholly inside
        /// it and are removed), then recalculates the new formulas and the formulas that read the area.
        /// </summary>
        private static void Edit(Worksheet s, Rect area, bool contents, Action<Batch> change)
        {
            var batch = new Batch();
            lock (Sync)
            {
                if (contents)
                    foreach (var unit in s.Units.Where(u => u.IsArray && u.Area.Intersects(area)).ToList())
                    {
                        if (!area.Contains(unit.Area)) throw ComError("You can't change part of an array.");
                        Kill(unit, batch);
                    }
                change(batch);
            }
            foreach (var feed in batch.Released) Release(feed);
            foreach (var unit in batch.Recalc) Recalc(unit);
            if (contents) RecalcDependents(s, area, batch.Recalc);
        }

        private static void Kill(FormulaUnit unit, Batch batch)
        {
            unit.Alive = false;
            unit.Sheet.Units.Remove(unit);
            foreach (var x in Stored(unit.Sheet, unit.Area).Where(x => x.Cell.Unit == unit))
            {
                x.Cell.Unit = null;
                x.Cell.Value = null;
            }
            foreach (var feed in unit.Feeds)
            {
                feed.Callers.Remove(unit);
                if (feed.Callers.Count == 0) batch.Released.Add(feed);
            }
            unit.Feeds.Clear();
        }

        /// <summary>Value, Value2 and Formula: a value, a 1-D row or a 2-D array; text as typed ("=..." is a formula).</summary>
        internal static void SetValues(Worksheet s, Rect area, object value)
        {
            var array = ToArray2D(value);
            if (value is string text && text.Length > 1 && text[0] == '=') Parse(text); // a bad formula changes nothing
            Edit(s, area, true, batch =>
            {
                for (var r = area.R1; r <= area.R2; r++)
                for (var c = area.C1; c <= area.C2; c++)
                    Put(s, r, c, array != null ? Broadcast(array, r - area.R1, c - area.C1) : value, batch);
            });
        }

        internal static void SetFormulas(Worksheet s, Rect area, object value) => SetValues(s, area, value);

        private static void Put(Worksheet s, int r, int c, object value, Batch batch)
        {
            var cell = GetOrAdd(s, r, c);
            var unit = value is string text && text.Length > 1 && text[0] == '=' && cell.NumberFormat != "@" ? Parse(text) : null;
            if (cell.Unit != null) Kill(cell.Unit, batch);
            if (unit != null)
            {
                unit.Sheet = s;
                unit.Area = new Rect(r, c, r, c);
                cell.Unit = unit;
                s.Units.Add(unit);
                batch.Recalc.Add(unit);
            }
            else cell.Value = Input(value, cell);
            Tidy(s, r, c);
        }

        /// <summary>A value written to a cell, converted as Excel converts what it is given.</summary>
        private static object Input(object value, Cell cell)
        {
            switch (value)
            {
                case null: case ExcelMissing _: case DBNull _: return null;
                case string s when s.Length == 0: return null;
                case string s when s[0] == '\'': return s.Substring(1);
                case string s when cell.NumberFormat == "@": return s;
                case string s when NumberText.IsMatch(s): return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                case string s when Same(s, "TRUE") || Same(s, "FALSE"): return Same(s, "TRUE");
                case string _: case bool _: case double _: case ExcelError _: return value;
                case DateTime t: return t.ToOADate();
                case IConvertible n when n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal: return Convert.ToDouble(n);
                default: throw ComError("Type mismatch", unchecked((int)0x80020005));
            }
        }

        private static readonly Regex NumberText = new Regex(@"^\s*[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\s*$");

        private static object[,] ToArray2D(object value)
        {
            switch (value)
            {
                case Array a when a.Rank == 2:
                    var result = new object[a.GetLength(0), a.GetLength(1)];
                    for (var i = 0; i < a.GetLength(0); i++)
                    for (var j = 0; j < a.GetLength(1); j++)
                        result[i, j] = a.GetValue(i + a.GetLowerBound(0), j + a.GetLowerBound(1));
                    return result;
                case Array a when a.Rank == 1 && !(value is string):
                    var row = new object[1, a.Length];
                    for (var j = 0; j < a.Length; j++) row[0, j] = a.GetValue(j + a.GetLowerBound(0));
                    return row;
                default:
                    return null;
            }
        }

        /// <summary>The array's value for cell (i, j) of a range: one row or column repeats, beyond it is #N/A.</summary>
        private static object Broadcast(object value, int i, int j)
        {
            if (!(value is object[,] a)) return value;
            int rows = a.GetLength(0), columns = a.GetLength(1);
            i = rows == 1 ? 0 : i;
            j = columns == 1 ? 0 : j;
            return i < rows && j < columns ? a[i, j] : ExcelError.ExcelErrorNA;
        }

        /// <summary>FormulaArray (at most 255 characters, as in Excel) or the host's Ctrl+Shift+Enter.</summary>
        internal static void SetArray(Worksheet s, Rect area, string text, bool limit)
        {
            if (limit && text != null && text.Length > 255) throw ComError("Unable to set the FormulaArray property of the Range class");
            if (text == null || text.Length < 2 || text[0] != '=')
            {
                SetValues(s, area, text);
                return;
            }
            var unit = Parse(text);
            unit.Sheet = s;
            unit.Area = area;
            unit.IsArray = true;
            Edit(s, area, true, batch =>
            {
                foreach (var x in Stored(s, area).Where(x => x.Cell.Unit != null)) Kill(x.Cell.Unit, batch);
                for (var r = area.R1; r <= area.R2; r++)
                for (var c = area.C1; c <= area.C2; c++)
                {
                    var cell = GetOrAdd(s, r, c);
                    cell.Unit = unit;
                    cell.Value = null;
                }
                s.Units.Add(unit);
                batch.Recalc.Add(unit);
            });
        }

        internal static void Format(Worksheet s, Rect area, Action<Cell> change)
        {
            lock (Sync)
                for (var r = area.R1; r <= area.R2; r++)
                for (var c = area.C1; c <= area.C2; c++)
                {
                    change(GetOrAdd(s, r, c));
                    Tidy(s, r, c);
                }
        }

        internal static void Clear(Range range, bool contents, bool formats, bool links)
        {
            Edit(range.Sheet, range.Area, contents, batch =>
            {
                foreach (var x in Stored(range.Sheet, range.Area))
                {
                    if (contents && x.Cell.Unit != null) Kill(x.Cell.Unit, batch);
                    if (contents) x.Cell.Value = null;
                    if (formats) x.Cell.NumberFormat = null;
                    if (formats) x.Cell.Alignment = x.Cell.Style = null;
                    if (formats) x.Cell.Ignored = null;
                    if (links) x.Cell.Link = null;
                    Tidy(range.Sheet, x.R, x.C);
                }
            });
        }

        internal static bool Replace(Range range, string what, string replacement)
        {
            var rx = new Regex(Regex.Escape(what), RegexOptions.IgnoreCase);
            List<(Rect Area, string Text, bool Array)> changes;
            lock (Sync)
                changes = Stored(range.Sheet, range.Area)
                    .Select(x => x.Cell.Unit != null && x.Cell.Unit.IsArray
                        ? (x.Cell.Unit.Area, x.Cell.Unit.Text, true)
                        : (new Rect(x.R, x.C, x.R, x.C), FormulaText(x.Cell), false))
                    .Where(x => rx.IsMatch(x.Item2)).Distinct().ToList();
            foreach (var change in changes)
            {
                var text = rx.Replace(change.Text, replacement.Replace("$", "$$"));
                if (change.Array) SetArray(range.Sheet, change.Area, text, false);
                else SetValues(range.Sheet, change.Area, text);
            }
            return changes.Count > 0;
        }

        /// <summary>Inserts rows above the range; cells, array formulas and Range objects below move down.</summary>
        internal static void InsertRows(Range range)
        {
            var at = range.Area.R1;
            var n = range.Area.Rows;
            var columns = range.Kind == RangeKind.Rows ? new Rect(1, 1, Rect.MaxRow, Rect.MaxColumn)
                : new Rect(1, range.Area.C1, Rect.MaxRow, range.Area.C2);
            var s = range.Sheet;
            lock (Sync)
            {
                if (s.Units.Any(u => u.IsArray && u.Area.R1 < at && at <= u.Area.R2 && u.Area.Intersects(columns)))
                    throw ComError("You can't change part of an array.");
                var moved = Stored(s, new Rect(at, columns.C1, Rect.MaxRow, columns.C2));
                foreach (var x in moved) s.Store.Remove(Key(x.R, x.C));
                foreach (var x in moved.Where(x => x.R + n <= Rect.MaxRow)) s.Store[Key(x.R + n, x.C)] = x.Cell;
                foreach (var u in s.Units.Where(u => u.Area.R1 >= at && columns.Contains(u.Area)))
                    u.Area = new Rect(u.Area.R1 + n, u.Area.C1, u.Area.R2 + n, u.Area.C2);
                foreach (var weak in s.Live)
                {
                    if (!weak.TryGetTarget(out var r) || !columns.Contains(r.Area)) continue;
                    if (r.Area.R1 >= at) r.Area = new Rect(Math.Min(r.Area.R1 + n, Rect.MaxRow), r.Area.C1, Math.Min(r.Area.R2 + n, Rect.MaxRow), r.Area.C2);
                    else if (r.Area.R2 >= at) r.Area = new Rect(r.Area.R1, r.Area.C1, Math.Min(r.Area.R2 + n, Rect.MaxRow), r.Area.C2);
                }
            }
        }

        // ---- calculation ----

        internal static void Dirty(Range range)
        {
            lock (Sync)
                foreach (var u in range.Sheet.Units.Where(u => u.Area.Intersects(range.Area)))
                    u.Dirty = true;
        }

        internal static void Calculate(Worksheet s)
        {
            List<FormulaUnit> units;
            lock (Sync) units = s.Units.Where(u => u.Dirty).ToList();
            foreach (var u in units) Recalc(u);
        }

        internal static void CalculateFull()
        {
            List<FormulaUnit> units;
            lock (Sync) units = AllSheets().SelectMany(s => s.Units).ToList();
            foreach (var u in units) Recalc(u);
        }

        private static void RecalcDependents(Worksheet s, Rect area, ICollection<FormulaUnit> except)
        {
            List<FormulaUnit> dependents;
            lock (Sync)
                dependents = AllSheets().SelectMany(x => x.Units)
                    .Where(u => !except.Contains(u) && u.Refs.Any(n => RefSheet(n, u) == s && n.Area.Intersects(area))).ToList();
            foreach (var u in dependents) Recalc(u);
        }

        private static Worksheet RefSheet(Node reference, FormulaUnit unit) =>
            reference.SheetName == null ? unit.Sheet
                : FindSheet(reference.Book == null ? reference.SheetName : "[" + reference.Book + "]" + reference.SheetName);

        /// <summary>Evaluates the formula, keeps the RTD topics and observables it read, stores the result.</summary>
        private static void Recalc(FormulaUnit unit)
        {
            // Recalculation nested more than 32 deep is silently skipped in this stub, so long
            // dependency chains stop updating, unlike Excel, which calculates every dependent.
            if (_depth > 32 || !unit.Alive) return;
            _depth++;
            try
            {
                var frame = new Frame { Unit = unit };
                (_frames = _frames ?? new Stack<Frame>()).Push(frame);
                object result;
                try
                {
                    result = Eval(unit.Ast, unit);
                }
                catch (Exception e)
                {
                    Report("formula " + unit.Text, e);
                    result = ExcelError.ExcelErrorValue;
                }
                finally
                {
                    _frames.Pop();
                }
                var released = new List<Feed>();
                lock (Sync)
                {
                    var keep = unit.Alive ? frame.Feeds.Where(f => !f.Completed && !f.Released).ToList() : new List<Feed>();
                    foreach (var feed in unit.Feeds.Concat(frame.Feeds).Distinct())
                    {
                        if (keep.Contains(feed)) feed.Callers.Add(unit); else feed.Callers.Remove(unit);
                        if (feed.Callers.Count == 0) released.Add(feed);
                    }
                    unit.Feeds = new HashSet<Feed>(keep);
                    if (unit.Alive)
                    {
                        unit.Dirty = false;
                        foreach (var x in Stored(unit.Sheet, unit.Area).Where(x => x.Cell.Unit == unit))
                            x.Cell.Value = unit.IsArray ? Broadcast(result, x.R - unit.Area.R1, x.C - unit.Area.C1)
                                : result is object[,] a ? (a.Length > 0 ? a[0, 0] : ExcelError.ExcelErrorValue) : result;
                    }
                }
                foreach (var feed in released) Release(feed);
                if (unit.Alive) RecalcDependents(unit.Sheet, unit.Area, new[] { unit });
            }
            finally
            {
                _depth--;
            }
        }

        private static object Eval(Node node, FormulaUnit unit)
        {
            switch (node.Kind)
            {
                case 'v': return node.Value;
                case 'm': return Omitted;
                case 'r':
                    var sheet = RefSheet(node, unit);
                    return sheet == null ? (object)ExcelError.ExcelErrorRef : new RefValue { Sheet = sheet, Area = node.Area };
            }
            // CONCATENATE is this stub's only built-in function; any other name the add-in has not
            // registered, SUM included, gives #NAME?, unlike Excel.
            if (node.Name == "CONCATENATE")
            {
                var text = new StringBuilder();
                foreach (var arg in node.Args)
                {
                    var value = Deref(Eval(arg, unit));
                    if (value is ExcelError || value is object[,]) return value is ExcelError ? value : ExcelError.ExcelErrorValue;
                    text.Append(value == Omitted ? "" : Text(value));
                }
                return text.ToString();
            }
            return Functions.TryGetValue(node.Name, out var method)
                ? Invoke(method, node.Args.Select(a => Eval(a, unit)).ToList())
                : ExcelError.ExcelErrorName;
        }

        private static object Deref(object value)
        {
            if (!(value is RefValue reference)) return value;
            lock (Sync)
            {
                var area = reference.Area;
                if (area.Rows == 1 && area.Columns == 1) return Get(reference.Sheet, area.R1, area.C1)?.Value;
                var result = new object[area.Rows, area.Columns];
                for (var r = 0; r < area.Rows; r++)
                for (var c = 0; c < area.Columns; c++)
                    result[r, c] = Get(reference.Sheet, area.R1 + r, area.C1 + c)?.Value;
                return result;
            }
        }

        /// <summary>xlUDF: a registered function called with the given values.</summary>
        internal static object CallFunction(string name, object[] args) =>
            Functions.TryGetValue(name, out var method) ? Invoke(method, args.ToList()) : ExcelError.ExcelErrorName;

        /// <summary>Calls a registered function as Excel-DNA does: converted arguments, exceptions to the handler.</summary>
        private static object Invoke(MethodInfo method, IList<object> args)
        {
            var parameters = method.GetParameters();
            var hasParams = parameters.Length > 0 && parameters[parameters.Length - 1].IsDefined(typeof(ParamArrayAttribute), false);
            var fixedCount = hasParams ? parameters.Length - 1 : parameters.Length;
            if (!hasParams && args.Count > parameters.Length) return ExcelError.ExcelErrorValue;
            var call = new object[parameters.Length];
            for (var i = 0; i < fixedCount; i++)
            {
                call[i] = Argument(i < args.Count ? args[i] : Omitted, parameters[i]);
                if (call[i] is Failed failed) return failed.Error;
            }
            if (hasParams)
            {
                var type = parameters[fixedCount].ParameterType.GetElementType();
                var rest = Array.CreateInstance(type, Math.Max(0, args.Count - fixedCount));
                for (var i = 0; i < rest.Length; i++)
                {
                    var value = Argument(args[fixedCount + i], type, null);
                    if (value is Failed failed) return failed.Error;
                    rest.SetValue(value, i);
                }
                call[fixedCount] = rest;
            }
            object result;
            try
            {
                result = method.Invoke(null, call);
            }
            catch (TargetInvocationException e)
            {
                try
                {
                    result = ExceptionHandler != null ? ExceptionHandler(e.InnerException) : ExcelError.ExcelErrorValue;
                }
                catch (Exception)
                {
                    result = ExcelError.ExcelErrorValue;
                }
            }
            return Result(result);
        }

        private static object Argument(object value, ParameterInfo parameter) => Argument(value, parameter.ParameterType, parameter);

        /// <summary>
        /// An argument converted to the parameter's type. Omitted: the default value, ExcelMissing
        /// for object. Empty cell: "" for string and object, 0, false.
        /// </summary>
        private static object Argument(object value, Type type, ParameterInfo parameter)
        {
            if (value == Omitted)
            {
                if (parameter != null && parameter.HasDefaultValue) return parameter.DefaultValue;
                if (type == typeof(object)) return ExcelMissing.Value;
                value = null;
            }
            value = Deref(value);
            // An empty cell reaches an object parameter as "" in this stub, unlike Excel-DNA,
            // which passes ExcelEmpty.Value.
            if (type == typeof(object)) return value ?? "";
            if (type == typeof(object[,])) return value as object[,] ?? new[,] { { value ?? "" } };
            if (value is ExcelError error) return new Failed { Error = error };
            if (value is object[,]) return new Failed { Error = ExcelError.ExcelErrorValue };
            if (type == typeof(string)) return value == null ? "" : value as string ?? Text(value);
            if (type == typeof(bool))
            {
                if (value == null || value is bool) return value ?? false;
                if (value is double d) return d != 0;
                return bool.TryParse((string)value, out var b) ? (object)b : new Failed { Error = ExcelError.ExcelErrorValue };
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double number;
                if (value == null) number = 0;
                else if (value is double d) number = d;
                else if (value is bool b) number = b ? 1 : 0;
                else if (!double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return new Failed { Error = ExcelError.ExcelErrorValue };
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            return new Failed { Error = ExcelError.ExcelErrorValue };
        }

        /// <summary>A function's result as a cell value: numbers to double, arrays to 0-based object[,].</summary>
        private static object Result(object result)
        {
            switch (result)
            {
                case null: case ExcelMissing _: return 0d;
                case string _: case bool _: case double _: case ExcelError _: return result;
                case DateTime t: return t.ToOADate();
                case Array a when a.Rank <= 2:
                    var array = ToArray2D(a);
                    for (var i = 0; i < array.GetLength(0); i++)
                    for (var j = 0; j < array.GetLength(1); j++)
                        array[i, j] = array[i, j] is Array ? ExcelError.ExcelErrorValue : Result(array[i, j]);
                    return array;
                case IConvertible n when n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal:
                    return Convert.ToDouble(n);
                default: return ExcelError.ExcelErrorValue;
            }
        }

        internal static ExcelReference Caller()
        {
            var frame = _frames != null && _frames.Count > 0 ? _frames.Peek() : null;
            if (frame == null) return null;
            var area = frame.Unit.Area;
            return new ExcelReference(area.R1 - 1, area.R2 - 1, area.C1 - 1, area.C2 - 1, frame.Unit.Sheet.Id);
        }

        // ---- RTD topics, observables, queued macros ----

        private static void Link(Feed feed)
        {
            if (_frames != null && _frames.Count > 0) _frames.Peek().Feeds.Add(feed);
        }

        internal static void Notify(Feed feed)
        {
            lock (Pending) Pending.Add(feed);
            Signal.Set();
        }

        private static void Release(Feed feed)
        {
            lock (Sync)
            {
                if (feed.Released || feed.Callers.Count > 0) return;
                feed.Released = true;
            }
            try
            {
                feed.OnRelease?.Invoke();
            }
            catch (Exception e)
            {
                Report("disconnecting a topic", e);
            }
        }

        internal static object Rtd(string progId, string[] topics)
        {
            ExcelRtdServer server;
            Type type;
            lock (Sync)
            {
                Servers.TryGetValue(progId, out server);
                RtdTypes.TryGetValue(progId, out type);
            }
            if (server == null)
            {
                if (type == null) return ExcelError.ExcelErrorNA;
                try
                {
                    server = (ExcelRtdServer)Activator.CreateInstance(type);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                lock (Sync) Servers[progId] = server;
            }
            var key = string.Join("\u0001", topics ?? new string[0]);
            ExcelRtdServer.Topic topic;
            bool created;
            lock (Sync)
            {
                created = !server.Topics.TryGetValue(key, out topic);
                if (created) server.Topics[key] = topic = new ExcelRtdServer.Topic();
            }
            if (created)
            {
                topic.Feed.OnRelease = () => Disconnect(progId, server, key, topic);
                try
                {
                    var value = server.Connect(topic, (topics ?? new string[0]).ToList());
                    lock (Sync) topic.Feed.Value = value;
                }
                catch (Exception)
                {
                    lock (Sync) server.Topics.Remove(key);
                    throw;
                }
            }
            Link(topic.Feed);
            lock (Sync) return topic.Feed.Value;
        }

        /// <summary>No cell uses the topic any more: disconnect it, and end the server after its last topic.</summary>
        private static void Disconnect(string progId, ExcelRtdServer server, string key, ExcelRtdServer.Topic topic)
        {
            lock (Sync) server.Topics.Remove(key);
            server.Disconnect(topic);
            bool last;
            lock (Sync)
            {
                last = server.Topics.Count == 0 && Servers.TryGetValue(progId, out var current) && current == server;
                if (last) Servers.Remove(progId);
            }
            if (last) server.Terminate();
        }

        internal static object Observe(string name, object parameters, ExcelObservableSource source)
        {
            var key = name + "\u0001" + (parameters is object[] list ? string.Join("\u0002", list.Select(p => p?.ToString())) : parameters?.ToString());
            Feed feed;
            bool created;
            lock (Sync)
            {
                created = !Observed.TryGetValue(key, out feed);
                if (created) Observed[key] = feed = new Feed();
            }
            if (created)
            {
                IDisposable subscription = null;
                feed.OnRelease = () =>
                {
                    lock (Sync)
                        if (Observed.TryGetValue(key, out var current) && current == feed) Observed.Remove(key);
                    subscription?.Dispose();
                };
                subscription = source().Subscribe(new Observer(feed));
            }
            Link(feed);
            lock (Sync) return feed.Value;
        }

        private sealed class Observer : IExcelObserver
        {
            private readonly Feed _feed;

            internal Observer(Feed feed) => _feed = feed;

            public void OnNext(object value) => Set(value, false);

            public void OnError(Exception exception)
            {
                object value;
                try
                {
                    value = ExceptionHandler != null ? ExceptionHandler(exception) : ExcelError.ExcelErrorValue;
                }
                catch (Exception)
                {
                    value = ExcelError.ExcelErrorValue;
                }
                Set(value, true);
            }

            public void OnCompleted()
            {
                lock (Sync) _feed.Completed = true;
                Notify(_feed);
            }

            private void Set(object value, bool completed)
            {
                lock (Sync)
                {
                    _feed.Value = value;
                    _feed.Completed |= completed;
                }
                Notify(_feed);
            }
        }

        internal static void Queue(ExcelAction action)
        {
            Macros.Enqueue(action);
            Signal.Set();
        }

        /// <summary>Runs queued macros, then recalculates the cells of updated topics, until neither is left.</summary>
        internal static int RunPending(int limit)
        {
            var done = 0;
            while (done < limit)
            {
                if (Macros.TryDequeue(out var action))
                {
                    done++;
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Report("queued macro", e);
                    }
                    continue;
                }
                List<Feed> feeds;
                lock (Pending)
                {
                    if (Pending.Count == 0) break;
                    feeds = Pending.ToList();
                    Pending.Clear();
                }
                List<FormulaUnit> units;
                lock (Sync) units = feeds.SelectMany(f => f.Callers).Where(u => u.Alive).Distinct().ToList();
                foreach (var unit in units)
                {
                    done++;
                    Recalc(unit);
                }
            }
            return done;
        }

        internal static bool WaitForWork(int milliseconds) => Signal.WaitOne(milliseconds);

        internal static void Report(string what, Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Log?.WriteLine($"error in {what}: {e.GetType().FullName}: {e.Message}");
        }

        internal static object RunMacro(string macro, object[] args)
        {
            var dot = macro.LastIndexOf('.');
            var procedure = macro.Substring(dot + 1);
            var moduleName = dot > 0 ? macro.Substring(0, dot) : null;
            var book = App.Active;
            var modules = book.Sheets.Select(s => (Name: s.CodeName, Module: s.Module)).Append((Name: "ThisWorkbook", Module: book.ThisWorkbook));
            // This stub only checks that a module of the active workbook declares the procedure;
            // no VBA runs and null is returned, unlike Excel, which runs the macro and returns its
            // result.
            if (!modules.Any(m => (moduleName == null || Same(m.Name, moduleName)) && m.Module.HasProcedure(procedure)))
                throw ComError($"Cannot run the macro '{macro}'. The macro may not be available in this workbook or all macros may be disabled.");
            Log?.WriteLine($"VBA macro {macro}({string.Join(", ", args.Select(a => a is Range r ? r.ToString() : Text(a)))}) called: the stand-in runs no VBA");
            return null;
        }

        // ---- formulas ----

        private static readonly Regex RefRx = new Regex(
            @"\G(?:(?:'(?<q>(?:[^']|'')+)'|(?<u>(?:\[[^\]]+\])?[A-Za-z_][\w.]*))!)?\$?(?<c1>[A-Za-z]{1,3})\$?(?<r1>[0-9]+)(?::\$?(?<c2>[A-Za-z]{1,3})\$?(?<r2>[0-9]+))?(?![\w(!.])");
        private static readonly Regex NumberRx = new Regex(@"\G[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?(?![\w.])");
        private static readonly Regex NameRx = new Regex(@"\G[A-Za-z_][\w.]*");

        /// <summary>
        /// Parses "=expression", where an expression is a text in quotes, a number, TRUE/FALSE, a
        /// reference (A1, $A$1:B2, Sheet1!A1, '[Book1]My sheet'!A1) or NAME(arguments). Function
        /// names and TRUE/FALSE take the registered spelling, as Excel shows them.
        /// </summary>
        private static FormulaUnit Parse(string formula)
        {
            var at = 1;
            var edits = new List<(int At, int Length, string Text)>();
            var refs = new List<Node>();
            Exception Bad() => ComError("There's a problem with this formula: " + formula);
            void Skip()
            {
                while (at < formula.Length && char.IsWhiteSpace(formula[at])) at++;
            }
            Node Expression()
            {
                Skip();
                if (at >= formula.Length) throw Bad();
                Match m;
                if (formula[at] == '"')
                {
                    var text = new StringBuilder();
                    for (at++; ; at++)
                    {
                        if (at >= formula.Length) throw Bad();
                        if (formula[at] != '"') text.Append(formula[at]);
                        else if (at + 1 < formula.Length && formula[at + 1] == '"') text.Append(formula[++at]);
                        else break;
                    }
                    at++;
                    if (text.Length > 255) throw ComError("Text values in formulas are limited to 255 characters.");
                    return new Node { Kind = 'v', Value = text.ToString() };
                }
                if ((m = NumberRx.Match(formula, at)).Success)
                {
                    at += m.Length;
                    return new Node { Kind = 'v', Value = double.Parse(m.Value, CultureInfo.InvariantCulture) };
                }
                if ((m = RefRx.Match(formula, at)).Success)
                {
                    at += m.Length;
                    var sheet = m.Groups["q"].Success ? m.Groups["q"].Value.Replace("''", "'") : m.Groups["u"].Success ? m.Groups["u"].Value : null;
                    var book = sheet != null && sheet.StartsWith("[") ? sheet.Substring(1, sheet.IndexOf(']') - 1) : null;
                    int r1 = int.Parse(m.Groups["r1"].Value), c1 = ColumnNumber(m.Groups["c1"].Value);
                    var area = m.Groups["r2"].Success ? new Rect(r1, c1, int.Parse(m.Groups["r2"].Value), ColumnNumber(m.Groups["c2"].Value)) : new Rect(r1, c1, r1, c1);
                    if (area.R1 < 1 || area.R2 > Rect.MaxRow || area.C2 > Rect.MaxColumn) throw Bad();
                    var node = new Node { Kind = 'r', Book = book, SheetName = book == null ? sheet : sheet.Substring(sheet.IndexOf(']') + 1), Area = area };
                    refs.Add(node);
                    return node;
                }
                if (!(m = NameRx.Match(formula, at)).Success) throw Bad();
                var start = at;
                at += m.Length;
                Skip();
                if (at < formula.Length && formula[at] == '(')
                {
                    at++;
                    var name = Same(m.Value, "CONCATENATE") ? "CONCATENATE" : Functions.Keys.FirstOrDefault(k => Same(k, m.Value)) ?? m.Value;
                    edits.Add((start, m.Length, name));
                    var args = new List<Node>();
                    Skip();
                    if (at < formula.Length && formula[at] == ')')
                    {
                        at++;
                        return new Node { Kind = 'f', Name = name, Args = args };
                    }
                    while (true)
                    {
                        Skip();
                        args.Add(at < formula.Length && (formula[at] == ',' || formula[at] == ')') ? new Node { Kind = 'm' } : Expression());
                        Skip();
                        if (at >= formula.Length) throw Bad();
                        if (formula[at++] == ')') return new Node { Kind = 'f', Name = name, Args = args };
                        if (formula[at - 1] != ',') throw Bad();
                    }
                }
                if (Same(m.Value, "TRUE") || Same(m.Value, "FALSE"))
                {
                    edits.Add((start, m.Length, m.Value.ToUpperInvariant()));
                    return new Node { Kind = 'v', Value = Same(m.Value, "TRUE") };
                }
                return new Node { Kind = 'v', Value = ExcelError.ExcelErrorName };
            }
            var ast = Expression();
            Skip();
            // Operators are not parsed: in "=A1+1" text remains after the first operand and this
            // throws, unlike Excel, which accepts the formula.
            if (at != formula.Length) throw Bad();
            var canonical = new StringBuilder(formula);
            foreach (var edit in edits.OrderByDescending(e => e.At)) canonical.Remove(edit.At, edit.Length).Insert(edit.At, edit.Text);
            return new FormulaUnit { Text = canonical.ToString(), Ast = ast, Refs = refs };
        }
    }
}
