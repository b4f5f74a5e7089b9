/*
 * Locates Excel worksheets for the add-in and inspects their VBA modules. The interop Application
 * is fetched lazily from Excel-DNA and cached. Names in "[Book]Sheet" form are split by the two
 * static parsers, so GetWorksheet opens the named workbook, or the active one when no book is
 * given. CheckMacroExistsInSheet walks a sheet module's procedures on behalf of AddCodeModule in
 * ExcelUtilities.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;
using OpenApiClientLib.Contract;
using System;
using System.Collections.Concurrent;

namespace ZenreVex
{
    public class WorkSheetInstances
    {
        private Microsoft.Office.Interop.Excel.Application _application;

        private Worksheet _orderPlaceWorkSheet;

        private readonly ILogger _logger;

        public WorkSheetInstances(ILogger logger)
        {
            _logger = logger;
        }

        public Microsoft.Office.Interop.Excel.Application Application
        {
            get
            {
                // Fetched on first access and reused for this instance's lifetime.
                if (_application == null) _application = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                return _application;
            }
        }

        public Worksheet GetOrderPlaceWorksheet()
        {
            return _orderPlaceWorkSheet;
        }

        /// <summary>
        /// Finds a sheet by a "[Book]Sheet" name, or by a plain sheet name in the active workbook.
        /// </summary>
        internal Worksheet GetWorksheet(string sheetName)
        {
            var workBookName = ParseWorkBookNameFromSheetName(sheetName);
            var workbook = workBookName == null ? Application.ActiveWorkbook : Application.Workbooks[workBookName];
            return (Worksheet)workbook.Worksheets[ParseSheetName(sheetName)];
        }

        /// <summary>
        /// The sheet that holds an Excel-DNA cell reference.
        /// </summary>
        internal static Worksheet GetWorksheetForCell(ExcelDna.Integration.ExcelReference cell)
        {
            return Utilities.ExcelUtilities.GetWorkSheetFromExcelReference(cell);
        }

        /// <summary>
        /// Assumes a leading '[': "[Book1.xlsx]Orders" gives "Book1.xlsx". Returns null when there
        /// is no ']' or it is the first character, so GetWorksheet falls back to the active
        /// workbook.
        /// </summary>
        internal static string ParseWorkBookNameFromSheetName(string sheetName)
        {
            var startIndex = sheetName.IndexOf(']');
            if (startIndex <= 0) return null;
            sheetName = sheetName.Substring(1, startIndex - 1);
            return sheetName;
        }

        /// <summary>
        /// Keeps the text after ']', so "[Book1.xlsx]Orders" gives "Orders"; names without ']' pass
        /// unchanged.
        /// </summary>
        internal static string ParseSheetName(string name)
        {
            if (name.IndexOf(']') > 0)
            {
                name = name.Substring(name.IndexOf(']') + 1);
            }
            return name;
        }

        internal bool CheckMacroExistsInSheet(Worksheet worksheet, string procName)
        {
            try
            {
                var workbook = (Workbook)worksheet.Parent;
                var moduleName = string.IsNullOrEmpty(worksheet.CodeName)
                                           ? worksheet.Name
                                           : worksheet.CodeName;
                var module = workbook.VBProject.VBComponents.Item(moduleName).CodeModule;
                // Starts after the declarations and jumps from each procedure to the line past its
                // end, comparing each procedure name with procName.
                int procLine = module.CountOfDeclarationLines + 1;

                int totalNumberofLines = module.CountOfLines;
                while (procLine < totalNumberofLines)
                {
                    vbext_ProcKind procKind;
                    var procName1 = module.get_ProcOfLine(procLine, out procKind);
                    if (procName1 == procName) return true;

                    procLine = module.get_ProcStartLine(procName1, procKind)
                        + module.get_ProcCountLines(procName1, procKind) + 1;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Log(OpenApiClientLib.Application.LogLevel.Critical, ex);
                // Any failure is logged and reported as the macro existing, so AddCodeModule then
                // inserts nothing.
                return true;
            }
        }
    }
}
