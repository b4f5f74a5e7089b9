// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel: Application, Workbook,
// Worksheet, Range, Hyperlink...): see README. Only what the add-in calls; members that are COM
// variants are dynamic, COM indexed properties return an Indexed<T>. All of it works on the one
// in-memory model of Engine.cs, the same one behind XlCall and ExcelReference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Vbe.Interop;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlDirection { xlUp = -4162 }

    public enum XlReferenceStyle { xlA1 = 1 }

    public enum XlHAlign { xlHAlignLeft = -4131 }

    public enum XlErrorChecks { xlNumberAsText = 3 }

    public enum XlInsertShiftDirection { xlShiftDown = -4121 }

    public enum XlCellType { xlCellTypeFormulas = -4123 }

    public delegate void WorkbookEvents_BeforeSaveEventHandler(bool SaveAsUI, ref bool Cancel);

    /// <summary>A COM indexed property such as Range.Offset[r, c]: the indexer does the work.</summary>
    public sealed class Indexed<T>
    {
        private readonly Func<object[], T> _get;

        internal Indexed(Func<object[], T> get) => _get = get;

        public T this[params object[] args] => _get(args);
    }

    public class Application
    {
        internal readonly List<Workbook> Books = new List<Workbook>();
        internal Workbook Active;
        internal Range Selected;

        internal Application()
        {
            Books.Add(Active = new Workbook(this, "Book1"));
        }

        public Workbooks Workbooks => new Workbooks(this);
        public Workbook ActiveWorkbook => Active;
        public dynamic ActiveSheet => Active.Active;
        public Range ActiveCell => Selected;

        /// <summary>An address such as "A1", "Sheet1!A1:B2" or "[Book1]Sheet1!$A$1", or two corner cells.</summary>
        public Indexed<Range> Range => new Indexed<Range>(args => Engine.ResolveRange(Active.Active, args));

        public bool ScreenUpdating { get; set; } = true;

        /// <summary>The handle of Excel's main window: the stand-in has none.</summary>
        public int Hwnd => 0;

        public void CalculateFull() => Engine.CalculateFull();

        /// <summary>Finds a VBA procedure ("Module.Proc"); the stand-in reports the call, as it runs no VBA.</summary>
        public object Run(object Macro, params object[] args) => Engine.RunMacro((string)Macro, args);
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _app;

        internal Workbooks(Application app) => _app = app;

        public Workbook this[object Index] => Engine.Pick(_app.Books, Index, b => b.Name);

        public IEnumerator GetEnumerator() => _app.Books.ToList().GetEnumerator();
    }

    public class Workbook
    {
        internal readonly Application App;
        internal readonly List<Worksheet> Sheets = new List<Worksheet>();
        internal readonly CodeModule ThisWorkbook = new CodeModule();
        internal Worksheet Active;

        internal Workbook(Application app, string name)
        {
            App = app;
            Name = name;
            Sheets.Add(Active = new Worksheet(this, "Sheet1"));
        }

        public string Name { get; }
        public Sheets Worksheets => new Sheets(this);
        public dynamic ActiveSheet => Active;
        public VBProject VBProject => new VBProject(this);

#pragma warning disable CS0067 // raised on a save, which the stand-in does not have
        public event WorkbookEvents_BeforeSaveEventHandler BeforeSave;
#pragma warning restore CS0067
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _book;

        internal Sheets(Workbook book) => _book = book;

        public dynamic this[object Index] => Engine.Pick(_book.Sheets, Index, s => s.Name);

        public IEnumerator GetEnumerator() => _book.Sheets.ToList().GetEnumerator();
    }

    public class Worksheet
    {
        private static int _count;
        internal readonly Workbook Book;
        internal readonly IntPtr Id = new IntPtr(0x1000 + ++_count);
        internal readonly Dictionary<long, Cell> Store = new Dictionary<long, Cell>();
        internal readonly HashSet<FormulaUnit> Units = new HashSet<FormulaUnit>();
        internal readonly List<WeakReference<Range>> Live = new List<WeakReference<Range>>();
        internal readonly CodeModule Module = new CodeModule();

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            Name = CodeName = name;
        }

        public string Name { get; }
        public string CodeName { get; }
        public Application Application => Book.App;
        public dynamic Parent => Book;
        public Indexed<Range> Range => new Indexed<Range>(args => Engine.ResolveRange(this, args));
        public Range Cells => new Range(this, Rect.Sheet);
        public Range Rows => new Range(this, Rect.Sheet, RangeKind.Rows);
        public Range UsedRange => Engine.UsedRange(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(Cells);

        /// <summary>Recalculates the sheet's formulas that are marked dirty.</summary>
        public void Calculate() => Engine.Calculate(this);

        /// <summary>
        /// A click on a hyperlink in the sheet (the host's "click" command). Typed Action because
        /// the interop delegate DocEvents_FollowHyperlinkEventHandler is declared by the add-in.
        /// </summary>
        public event Action<Hyperlink> FollowHyperlink;

        internal void Follow(Hyperlink link) => FollowHyperlink?.Invoke(link);
    }

    internal enum RangeKind { Cells, Rows, Columns }

    /// <summary>
    /// A rectangle of cells (or, from SpecialCells, a list of cells). Like Excel's, a Range moves
    /// with its cells when rows are inserted above it. Equality is by reference, as for COM objects.
    /// </summary>
    public class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal Rect Area;
        internal readonly RangeKind Kind;
        internal readonly List<Rect> List;

        internal Range(Worksheet sheet, Rect area, RangeKind kind = RangeKind.Cells, List<Rect> list = null)
        {
            if (area.R1 < 1 || area.C1 < 1 || area.R2 > Rect.MaxRow || area.C2 > Rect.MaxColumn || area.R1 > area.R2 || area.C1 > area.C2)
                throw Engine.ComError("Application-defined or object-defined error");
            Sheet = sheet;
            Area = area;
            Kind = kind;
            List = list;
            Engine.Track(this);
        }

        public Worksheet Worksheet => Sheet;
        public int Row => Area.R1;
        public int Column => Area.C1;

        public int Count => List?.Count ?? (int)Math.Min(int.MaxValue,
            Kind == RangeKind.Rows ? Area.Rows : Kind == RangeKind.Columns ? Area.Columns : (long)Area.Rows * Area.Columns);

        public Range Rows => new Range(Sheet, Area, RangeKind.Rows);
        public Range Columns => new Range(Sheet, Area, RangeKind.Columns);
        public Range Cells => new Range(Sheet, Area, RangeKind.Cells, List);
        public Range EntireRow => new Range(Sheet, new Rect(Area.R1, 1, Area.R2, Rect.MaxColumn), RangeKind.Rows);

        /// <summary>The whole array formula the range's first cell belongs to.</summary>
        public Range CurrentArray => Engine.CurrentArray(this);

        /// <summary>Cells[row, column] (1-based, from the top-left cell); with one index, the n-th row, column or cell.</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                var i = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null) return Cell(i, Convert.ToInt32(ColumnIndex));
                if (Kind == RangeKind.Rows) return new Range(Sheet, new Rect(Area.R1 + i - 1, Area.C1, Area.R1 + i - 1, Area.C2));
                if (Kind == RangeKind.Columns) return new Range(Sheet, new Rect(Area.R1, Area.C1 + i - 1, Area.R2, Area.C1 + i - 1));
                if (List != null) return new Range(Sheet, List[i - 1]);
                return Cell((i - 1) / Area.Columns + 1, (i - 1) % Area.Columns + 1);
            }
        }

        public Indexed<Range> Offset => new Indexed<Range>(a => new Range(Sheet,
            new Rect(Area.R1 + Engine.Int(a, 0), Area.C1 + Engine.Int(a, 1), Area.R2 + Engine.Int(a, 0), Area.C2 + Engine.Int(a, 1))));

        public Indexed<Range> Resize => new Indexed<Range>(a => new Range(Sheet, new Rect(Area.R1, Area.C1,
            Area.R1 + (a.Length > 0 && a[0] != null ? Engine.Int(a, 0) : Area.Rows) - 1,
            Area.C1 + (a.Length > 1 && a[1] != null ? Engine.Int(a, 1) : Area.Columns) - 1)));

        public Indexed<Range> End => new Indexed<Range>(a => Engine.End(this, (XlDirection)a[0]));

        /// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External].</summary>
        public Indexed<string> Address => new Indexed<string>(a => get_Address(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1),
            XlReferenceStyle.xlA1, a.ElementAtOrDefault(3)));

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            var address = Engine.Address(Area, RowAbsolute as bool? ?? true, ColumnAbsolute as bool? ?? true, true);
            return External as bool? == true ? "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + address : address;
        }

        /// <summary>One cell: its value; several: a 1-based object[,]. Set: a value, or an array from the top-left cell.</summary>
        public dynamic Value
        {
            get => Engine.GetValues(this, false);
            set => Engine.SetValues(Sheet, Area, (object)value);
        }

        public dynamic Value2
        {
            get => Engine.GetValues(this, false);
            set => Engine.SetValues(Sheet, Area, (object)value);
        }

        /// <summary>Formula text ("=..."), or the constant as text; setting it works as typing into each cell.</summary>
        public dynamic Formula
        {
            get => Engine.GetValues(this, true);
            set => Engine.SetFormulas(Sheet, Area, (object)value);
        }

        public dynamic FormulaLocal => Formula;

        /// <summary>The array formula of the range (at most 255 characters when set, as in Excel).</summary>
        public dynamic FormulaArray
        {
            get => Engine.GetFormulaArray(this);
            set => Engine.SetArray(Sheet, Area, (string)value, true);
        }

        /// <summary>True when every cell is in an array formula, false when none is, DBNull otherwise.</summary>
        public dynamic HasArray => Engine.Has(this, c => c.Unit != null && c.Unit.IsArray);

        /// <summary>True when every cell has a formula, false when none has, DBNull otherwise.</summary>
        public dynamic HasFormula => Engine.Has(this, c => c.Unit != null);

        /// <summary>The text the first cell shows.</summary>
        public dynamic Text => Engine.Text(Engine.ValueAt(Sheet, Area.R1, Area.C1));

        public dynamic NumberFormat
        {
            get => Engine.Peek(Sheet, Area)?.NumberFormat ?? "General";
            set => Engine.Format(Sheet, Area, c => c.NumberFormat = (string)value);
        }

        public dynamic HorizontalAlignment
        {
            get => Engine.Peek(Sheet, Area)?.Alignment;
            set => Engine.Format(Sheet, Area, c => c.Alignment = (object)value);
        }

        public dynamic Style
        {
            get => Engine.Peek(Sheet, Area)?.Style ?? "Normal";
            set => Engine.Format(Sheet, Area, c => c.Style = (object)value);
        }

        public Errors Errors => new Errors(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(this);

        public void Clear() => Engine.Clear(this, true, true, true);
        public void ClearContents() => Engine.Clear(this, true, false, false);
        public void ClearFormats() => Engine.Clear(this, false, true, false);
        public void ClearHyperlinks() => Engine.Clear(this, false, false, true);

        /// <summary>Marks the formulas in the range for the next Worksheet.Calculate.</summary>
        public void Dirty() => Engine.Dirty(this);

        /// <summary>Replaces text (any case) in the formulas and constants of the range.</summary>
        public bool Replace(object What, object Replacement) => Engine.Replace(this, (string)What, (string)Replacement);

        /// <summary>The cells with formulas; no such cell gives a COMException, as in Excel.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null) => Engine.FormulaCells(this);

        /// <summary>Inserts as many rows as the range has above it (the cells below move down).</summary>
        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            Engine.InsertRows(this);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            if (List != null) return List.Select(r => new Range(Sheet, r)).ToList().GetEnumerator();
            if (Kind == RangeKind.Rows) return Enumerable.Range(1, Area.Rows).Select(i => this[i]).ToList().GetEnumerator();
            if (Kind == RangeKind.Columns) return Enumerable.Range(1, Area.Columns).Select(i => this[i]).ToList().GetEnumerator();
            return Enumerable.Range(0, Area.Rows).SelectMany(r => Enumerable.Range(0, Area.Columns).Select(c => Cell(r + 1, c + 1)))
                .ToList().GetEnumerator();
        }

        private Range Cell(int row, int column) =>
            new Range(Sheet, new Rect(Area.R1 + row - 1, Area.C1 + column - 1, Area.R1 + row - 1, Area.C1 + column - 1));

        public override string ToString() => get_Address(External: true);
    }

    public class Errors
    {
        private readonly Range _range;

        internal Errors(Range range) => _range = range;

        /// <summary>Item[XlErrorChecks]: the error check of the first cell.</summary>
        public Indexed<Error> Item => new Indexed<Error>(a => new Error(_range, (XlErrorChecks)a[0]));
    }

    public class Error
    {
        private readonly Range _range;
        private readonly XlErrorChecks _check;

        internal Error(Range range, XlErrorChecks check)
        {
            _range = range;
            _check = check;
        }

        public bool Ignore
        {
            get => Engine.Peek(_range.Sheet, _range.Area)?.Ignored?.Contains(_check) == true;
            set => Engine.Format(_range.Sheet, new Rect(_range.Row, _range.Column, _range.Row, _range.Column), c =>
            {
                c.Ignored = c.Ignored ?? new HashSet<XlErrorChecks>();
                if (value) c.Ignored.Add(_check); else c.Ignored.Remove(_check);
            });
        }
    }

    public class Hyperlinks : IEnumerable
    {
        private readonly Range _range;

        internal Hyperlinks(Range range) => _range = range;

        /// <summary>Puts a link on the anchor cell, which then shows TextToDisplay (or the address).</summary>
        public Hyperlink Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            var anchor = (Range)Anchor;
            var link = new Hyperlink(new Range(anchor.Sheet, new Rect(anchor.Row, anchor.Column, anchor.Row, anchor.Column)))
            {
                LinkAddress = Address, SubAddress = SubAddress as string, ScreenTip = ScreenTip as string
            };
            Engine.Format(anchor.Sheet, link.Range.Area, c => c.Link = link);
            link.TextToDisplay = TextToDisplay as string ?? Address;
            return link;
        }

        public IEnumerator GetEnumerator() => Engine.Links(_range).GetEnumerator();
    }

    public class Hyperlink
    {
        internal string LinkAddress;
        internal string SubAddress;

        internal Hyperlink(Range range) => Range = range;

        public Range Range { get; }
        public string ScreenTip { get; set; }

        /// <summary>The text of the link's cell.</summary>
        public string TextToDisplay
        {
            get => Engine.Text(Engine.ValueAt(Range.Sheet, Range.Row, Range.Column));
            set => Engine.SetValues(Range.Sheet, Range.Area, value);
        }

        public void Delete() => Engine.Format(Range.Sheet, Range.Area, c => { if (c.Link == this) c.Link = null; });
    }
}
