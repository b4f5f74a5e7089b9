/*
 * Static helpers linking Excel-DNA references to Excel's COM objects. They convert between
 * zero-based ExcelReference values and one-based interop ranges, find sheets through the
 * container-resolved WorkSheetInstances, and compute row numbers and column letters. Others append
 * a click macro to a sheet's VBA module, replace a cell's formula with a message on Excel's macro
 * queue, and turn failed HTTP responses into error text.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;
using NLog;
using OpenApiClientLib.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using ExcelDna;
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using ZenreVex;
using OpenApiClientLib.Contract;
using System.Net.Http;
using Newtonsoft.Json;

namespace ZenreVex.Utilities
{
    public static class ExcelUtilities
    {
        public static OpenApiClientLib.Contract.ILogger Logger;

        static List<string> _list = new List<string>();

        /// <summary>
        /// Runs on first use of the class, so the DI container must already be built; a failing
        /// resolve makes every later call to the class throw TypeInitializationException.
        /// </summary>
        static ExcelUtilities()
        {
            Logger = ZenreVex.Application.DIEngine.Container.Resolve<OpenApiClientLib.Contract.ILogger>();
        }

        internal static int GetLastEmptyRowIndex(Worksheet sheet)
        {
            // Jumps up from the sheet's bottom row to the last filled row and adds one, so data
            // ending at row 10 gives 11.
            string range = $"B{sheet.Rows.Count}:V{sheet.Rows.Count}";
            return sheet.Range[range].End[XlDirection.xlUp].Row + 1;
        }

        /// <summary>
        /// Uses base 26 with no zero digit. For 28, (28-1)%26=1 gives B and (28-1)/26 leaves 1;
        /// then 0 gives A, so the result is AB. For 26, the remainder 25 gives Z and (26-25)/26=0
        /// ends the loop. Input below 1 returns an empty string.
        /// </summary>
        internal static string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Does the same lookup as ConvertExcelReferenceToRange, but reads the Application's Range
        /// property by late-bound reflection and returns it as object.
        /// </summary>
        internal static object ReferenceToRange(ExcelDna.Integration.ExcelReference excelReference)
        {
            // The substitute, zero-based row 1 and column 1, is cell B2.
            if (excelReference.RowFirst == 0 && excelReference.ColumnFirst == 0 &&
                excelReference.RowLast == 0 && excelReference.ColumnLast == 0)
            {
                //The current excel file wil be not available if shift+F3 is pressed.
                excelReference = new ExcelReference(1, 1, 1, 1, excelReference.SheetId);
            }
            object app = ExcelDna.Integration.ExcelDnaUtil.Application;
            // With true, xlfReftext returns an A1-style address that includes book and sheet, so
            // the Range lookup does not depend on the active sheet.
            object rangeAdr = ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlfReftext, new object[] { excelReference, true });

            return app.GetType().InvokeMember("Range",
                                       BindingFlags.Public | BindingFlags.GetProperty,
                                       null,
                                       app,
                                       new object[] { rangeAdr });

        }

        /// <summary>
        /// Converts to zero-based bounds: B3:C5 (Row 3, Column 2, 3 rows, 2 columns) becomes rows 2
        /// to 4 and columns 1 to 2.
        /// </summary>
        internal static ExcelReference RangeToExcelReference(Microsoft.Office.Interop.Excel.Range range)
        {
            var row = range.Row;
            var col = range.Column;
            int rowCount = range.Rows.Count;
            int colCount = range.Columns.Count;
            string sheetName = range.Worksheet.Name;
            return new ExcelReference(row - 1, (row - 1) + rowCount - 1, col - 1, col - 1 + colCount - 1, sheetName);
        }

        /// <summary>
        /// Appends a Sub at the end of the sheet's VBA module that shows sheet, row, column and
        /// button text, such as "Sheet1(3,2):Buy Clicked". It is skipped when
        /// CheckMacroExistsInSheet reports the macro present.
        /// </summary>
        internal static void AddCodeModule(Worksheet worksheet, string macroName)
        {
            bool exists = ZenreVex.Application.DIEngine.Container.Resolve<WorkSheetInstances>().CheckMacroExistsInSheet(worksheet, macroName);
            if (!exists)
            {
                var workbook = (Workbook)worksheet.Parent;
                // Sheet modules go by code name; the visible name is the fallback when the code
                // name is empty.
                var moduleName = string.IsNullOrEmpty(worksheet.CodeName)
                                           ? worksheet.Name
                                           : worksheet.CodeName;
                var module = workbook.VBProject.VBComponents.Item(moduleName).CodeModule;
                int procLine = module.CountOfLines + 1;

                module.InsertLines(procLine++, "Public Sub " + macroName + "(ByVal Target As Range, ByVal ButtonText As String)");
                module.InsertLines(procLine++, @"MsgBox Target.Worksheet.Name & ""("" & Target.Row & "","" & Target.Column & ""):""" + @" & ButtonText & "" Clicked""");
                module.InsertLines(procLine, "End Sub");
            }

        }

        internal static int GetLastEmptyRowIndex(Worksheet sheet, string range)
        {
            // Every X becomes the row count, so "AX:CX" on a 1,048,576-row sheet becomes
            // "A1048576:C1048576" before jumping up.
            string rangeCells = range.Replace("X", sheet.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return sheet.Range[rangeCells].End[XlDirection.xlUp].Row + 1;
        }

        internal static bool CleanUpDone
        {
            get
            {
                return _list.Count == 0;
            }
        }

        /// <summary>
        /// Reads the cell's defined name through dynamic; any exception while reading it yields
        /// null.
        /// </summary>
        internal static string GetCellName(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                return ((dynamic)cell).Name.NameLocal;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static Microsoft.Office.Interop.Excel.Range ConvertExcelReferenceToRange(ExcelReference excelReference)
        {
            if (excelReference.RowFirst == 0 && excelReference.ColumnFirst == 0 &&
               excelReference.RowLast == 0 && excelReference.ColumnLast == 0)
            {
                //The current excel file wil be not available if shift+F3 is pressed.
                excelReference = new ExcelReference(1, 1, 1, 1, excelReference.SheetId);
            }
            Microsoft.Office.Interop.Excel.Application app = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            object rangeAdr = ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlfReftext, new object[] { excelReference, true });

            return app.Range[rangeAdr];
        }

        /// <summary>
        /// Adds one to each zero-based bound on the reference's own sheet, so RowFirst 0 and
        /// ColumnFirst 0 become Cells[1,1]. Unlike ConvertExcelReferenceToRange, an all-zero
        /// reference is not replaced.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Range ConvertExcelReferenceToRange2(this ExcelReference excelReference)
        {
            Worksheet sheet = GetWorkSheetFromExcelReference(excelReference);
            var FirstCell = sheet.Cells[excelReference.RowFirst + 1, excelReference.ColumnFirst + 1];
            var LastCell = sheet.Cells[excelReference.RowLast + 1, excelReference.ColumnLast + 1];
            return sheet.Range[FirstCell, LastCell];
        }

        /// <summary>
        /// The cell to the right, where the rest of a subscription's table starts.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Range GetNextCell(this Microsoft.Office.Interop.Excel.Range cell)
        {
            return cell.Offset[0, 1];
        }

        internal static Microsoft.Office.Interop.Excel.Range GetCell(string worksheetName, int rowIndex, int colIndex)
        {
            var sheet = ZenreVex.Application.DIEngine.Container.Resolve<WorkSheetInstances>().GetWorksheet(worksheetName);
            if (sheet != null)
                return sheet.Cells[rowIndex, colIndex];
            else
                return null;
        }

        /// <summary>
        /// Row i of the result is row 0 of the array stored at objArray[i,0]. Both loops are
        /// bounded by Length, so objArray must be a single column, each inner array a single row,
        /// and length at least the widest row; shorter rows leave nulls.
        /// </summary>
        internal static object[,] ParsedData(object[,] objArray, int length)
        {
            var result = new object[objArray.Length, length];
            for (var i = 0; i < objArray.Length; i++)
            {
                dynamic val = objArray[i, 0];
                int j = 0;
                while (j < val.Length)
                {
                    result[i, j] = val[0, j];
                    j++;
                }
            }
            return result;
        }

        internal static Worksheet GetWorkSheetFromExcelReference(ExcelReference excelReference)
        {
            // xlSheetNm yields the "[Book]Sheet" name that GetWorksheet splits; as a C API call it
            // needs Excel's main thread.
            var sheetName = ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlSheetNm, new object[] { excelReference });
            return ZenreVex.Application.DIEngine.Container.Resolve<WorkSheetInstances>().GetWorksheet(sheetName.ToString());
        }


        internal static void RemoveFormulaFromCell(ExcelReference currentCell, string message)
        {
            // QueueAsMacro defers the write until Excel can accept it, so callers outside a macro
            // context can use this; failures are only logged.
            ExcelAsyncUtil.QueueAsMacro(() =>
             {
                 try
                 {
                     if (currentCell == null) return;
                     var cell = ConvertExcelReferenceToRange2(currentCell);
                     // This style is restored after the writes so the cell keeps its formatting.
                     var existstingStyle = cell.Style;
                     cell.Formula = "";
                     cell.Value = message;
                     cell.Style = existstingStyle;
                 }
                 catch (Exception)
                 {
                     Logger.Log(OpenApiClientLib.Application.LogLevel.Critical, string.Format("Exception while removing formula from cell."));
                 }
             });
        }

        /// <summary>
        /// Returns, in order of preference: ErrorInfo's complete message when its Message is not
        /// blank, the model-state text, the top-level Message, else ReasonPhrase. Empty or null
        /// bodies, bad JSON and other exceptions also end at ReasonPhrase.
        /// </summary>
        internal static string ParseErrorMessage(this HttpResponseMessage response)
        {
            // try to parse error message from response and handle any parsing exceptions
            try
            {
                if (response.Content != null)
                {
                    var errorResult = response.Content.ReadAsStringAsync().Result;
                    if (string.IsNullOrEmpty(errorResult)) return response.ReasonPhrase;
                    // A body of literal null deserializes to null and lands in the general catch.
                    var responseStatus = JsonConvert.DeserializeObject<ResponseStatus>(errorResult);
                    if (responseStatus.ErrorInfo != null && !string.IsNullOrWhiteSpace(responseStatus.ErrorInfo.Message))
                        return responseStatus.ErrorInfo.GetCompleteErrorMessage();
                    if (responseStatus.ModelState != null) return GetModelStateError(responseStatus);
                    if (!string.IsNullOrEmpty(responseStatus.Message)) { return responseStatus.Message; }
                    return response.ReasonPhrase;
                }
            }
            catch (JsonSerializationException ex)
            {
                Logger.Log(OpenApiClientLib.Application.LogLevel.Warn,"Server error message not in expected format: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                Logger.Log(OpenApiClientLib.Application.LogLevel.Warn, "Exception Occured while parsing Error Message : " + ex.Message, ex);
            }
            return response.ReasonPhrase;
        }

        /// <summary>
        /// Message "Invalid" with ModelState {"Qty": ["must be positive"]} gives "Invalid Field:
        /// Qty, Message: must be positive"; without Message the text begins with a space.
        /// </summary>
        internal static string GetModelStateError(ResponseStatus response)
        {
            var messageBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(response.Message))
            {
                messageBuilder.Append(response.Message);
            }
            foreach (var stateModel in response.ModelState)
            {
                foreach (string model in stateModel.Value)
                {
                    messageBuilder.Append(string.Format(" Field: {0}, Message: {1}", stateModel.Key, model));
                }
            }
            return messageBuilder.ToString();
        }
    }
}
