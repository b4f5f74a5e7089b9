// Stand-in for Excel-DNA's ExcelDna.Integration (IExcelAddIn, attributes, XlCall, ExcelReference,
// ExcelAsyncUtil, ExcelDnaUtil, ExcelError, ExcelMissing, ExcelIntegration): see README.
// Written from the add-in's calls; the work is done by the in-memory workbook in Engine.cs.
using System;
using System.Linq;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string HelpTopic { get; set; }
        public bool IsThreadSafe { get; set; }
        public bool IsVolatile { get; set; }
        public bool IsExceptionSafe { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Error values of cells (the names Excel shows are in Engine.Text).</summary>
    public enum ExcelError
    {
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNA = 42,
    }

    /// <summary>The value a function gets for an argument the formula leaves out.</summary>
    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    public delegate object UnhandledExceptionHandler(object exceptionObject);

    public static class ExcelIntegration
    {
        /// <summary>The handler's result becomes the value of a cell whose function threw.</summary>
        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler exceptionHandler)
        {
            Engine.ExceptionHandler = exceptionHandler;
        }
    }

    public static class ExcelDnaUtil
    {
        public static object Application => Engine.App;

        /// <summary>The stand-in has no function wizard.</summary>
        public static bool IsInFunctionWizard() => false;
    }

    public static class XlCall
    {
        public const int xlfCaller = 89;
        public const int xlfReftext = 146;
        public const int xlSheetNm = 0x4000 | 5;
        public const int xlUDF = 0x4000 | 255;
        public const int xlcEcho = 0x8000 | 141;

        public static object Excel(int xlFunction, params object[] parameters)
        {
            switch (xlFunction)
            {
                case xlfCaller:
                    return Engine.Caller() ?? (object)ExcelError.ExcelErrorRef;
                case xlfReftext:
                    var reference = (ExcelReference)parameters[0];
                    var a1 = parameters.Length > 1 && Convert.ToBoolean(parameters[1]);
                    return "[" + reference.Sheet.Book.Name + "]" + reference.Sheet.Name + "!" + Engine.Address(reference.Area, true, true, a1);
                case xlSheetNm:
                    var sheet = ((ExcelReference)parameters[0]).Sheet;
                    return "[" + sheet.Book.Name + "]" + sheet.Name;
                case xlcEcho:
                    Engine.App.ScreenUpdating = Convert.ToBoolean(parameters[0]);
                    return true;
                case xlUDF:
                    return Engine.CallFunction((string)parameters[0], parameters.Skip(1).ToArray());
                default:
                    throw new NotSupportedException($"XlCall.Excel({xlFunction}) is not part of the stand-in.");
            }
        }

        /// <summary>
        /// Starts (once) the RTD server whose full type name is progId, connects the topic and
        /// returns its value; the calling cell is recalculated when the topic changes.
        /// </summary>
        public static object RTD(string progId, string server, params string[] topics)
        {
            return Engine.Rtd(progId, topics);
        }
    }

    /// <summary>A rectangle of cells on one sheet, 0-based.</summary>
    public sealed class ExcelReference
    {
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst;
            RowLast = rowLast;
            ColumnFirst = columnFirst;
            ColumnLast = columnLast;
            SheetId = sheetId == IntPtr.Zero ? Engine.ActiveSheet().Id : sheetId;
        }

        /// <summary>The name is "Sheet", "[Book]Sheet", or empty for the active sheet.</summary>
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, string sheetName)
            : this(rowFirst, rowLast, columnFirst, columnLast, string.IsNullOrEmpty(sheetName)
                ? IntPtr.Zero
                : (Engine.FindSheet(sheetName) ?? throw new ArgumentException("No sheet named " + sheetName)).Id)
        {
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }

        internal Microsoft.Office.Interop.Excel.Worksheet Sheet =>
            Engine.SheetById(SheetId) ?? throw new InvalidOperationException("The sheet of this reference no longer exists.");

        internal Rect Area => new Rect(RowFirst + 1, ColumnFirst + 1, RowLast + 1, ColumnLast + 1);

        /// <summary>Writes a value, or a 0-based object[,] from the top-left cell, as constants.</summary>
        public bool SetValue(object value)
        {
            Engine.SetValues(Sheet, Area, value);
            return true;
        }

        public override bool Equals(object obj) =>
            obj is ExcelReference other && other.SheetId == SheetId && other.RowFirst == RowFirst &&
            other.RowLast == RowLast && other.ColumnFirst == ColumnFirst && other.ColumnLast == ColumnLast;

        public override int GetHashCode() =>
            ((RowFirst * 31 + RowLast) * 31 + ColumnFirst) * 31 + ColumnLast ^ SheetId.GetHashCode();

        public override string ToString() => (string)XlCall.Excel(XlCall.xlfReftext, this, true);
    }

    public delegate void ExcelAction();

    public delegate IExcelObservable ExcelObservableSource();

    public interface IExcelObservable
    {
        IDisposable Subscribe(IExcelObserver observer);
    }

    public interface IExcelObserver
    {
        void OnCompleted();
        void OnError(Exception exception);
        void OnNext(object value);
    }

    public static class ExcelAsyncUtil
    {
        /// <summary>Runs the action on Excel's main thread once the current calculation or command is over.</summary>
        public static void QueueAsMacro(ExcelAction action)
        {
            Engine.Queue(action);
        }

        /// <summary>
        /// Subscribes (once per function name and parameters) to the observable and returns its
        /// latest value, #N/A until the first one; each new value recalculates the calling cells.
        /// </summary>
        public static object Observe(string callerFunctionName, object callerParameters, ExcelObservableSource observableSource)
        {
            return Engine.Observe(callerFunctionName, callerParameters, observableSource);
        }
    }
}
