using ExcelDna.Integration;
using ZenreVex.Application;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ZenreVex.Utilities
{
    /// <summary>
    /// A worksheet function cannot change cells outside its own result, so size changes are
    /// recorded here and carried out later as a queued macro.
    /// </summary>
    internal class ArrayResizer
    {
        // Each job is stored on queue and contains all the information needed to perform the delayed resize
        // The passed object holds 
        // - Target ExcelReference at time of calling 
        // - Name to use for array to resize


        private static Queue<Tuple<ExcelReference,string>> ResizeJobs = new Queue<Tuple<ExcelReference, string>>();

        /// <summary>
        /// Excel macro function. Use as 
        ///   =Resize(MyArrayFormula(), "MyRect")
        /// </summary>
        [ExcelFunction]
        public static object Resize(object[,] array, object rangeName)
        {
            string name;
            // An omitted second argument arrives as ExcelMissing and means no name; any other
            // non-string value makes the cast below throw.
            if ((rangeName is ExcelMissing) == true)
            {
                name = string.Empty;
            }
            else
            {
                name = (string)rangeName;
            }

            var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;

            return Resize(array, caller, name);
        }

        /// <summary>
        /// Handles either Observable or static result
        /// </summary>
        internal static object ResizeObservable(object[,] array, ExcelReference caller, string name)
        {
            // Resizes only when there is no calling cell; with a caller the array is returned as
            // is and nothing is queued.
            if (XlCall.Excel(XlCall.xlfCaller) == null) // We are in some special non-caller mode
            {
                // Can't do much here, let's just resize
                return Resize(array, caller, name);
            }
            return array;
        }

        public static object Resize(object[,] array, ExcelReference caller, string name)
        {
            if (caller == null)
            {
                return array;
            }

            int rows = array.GetLength(0);
            int columns = array.GetLength(1);

            // Example: a formula on rows 10 to 12 that now returns 5 rows queues a target of rows
            // 10 to 14, same columns and sheet.
            if (caller.RowLast - caller.RowFirst + 1 != rows || caller.ColumnLast - caller.ColumnFirst + 1 != columns)
            {
                // Only actually do the write later - when not in the wizard.
                EnqueueResize(caller, rows, columns, name);
                // Each mismatch queues another macro run, but the first run drains every pending
                // job, so later runs find the queue empty.
                ExcelAsyncUtil.QueueAsMacro(DoResizing);
            }

            return array;
        }

        /// <summary>
        /// Enqueues the resize information for the array's size adjustment
        /// </summary>
        /// <param name="caller"></param>
        /// <param name="rows"></param>
        /// <param name="columns"></param>
        /// <param name="name"></param>
        private static void EnqueueResize(ExcelReference caller, int rows, int columns, string name)
        {
            // Build the correct range reference
            var target = new ExcelReference(caller.RowFirst, caller.RowFirst + rows - 1, caller.ColumnFirst,
                caller.ColumnFirst + columns - 1, caller.SheetId);
            ResizeJobs.Enqueue(new Tuple<ExcelReference, string>(target, name));
        }

        private static void DoResizing()
        {
            while (ResizeJobs.Count > 0)
            {
                Tuple<ExcelReference, string> job = ResizeJobs.Dequeue();
                DoResize(job.Item1, job.Item2);
            }
        }

        /// <summary>
        /// Clears the contents of the array
        /// </summary>
        /// <param name="target"></param>
        public static void DeleteFormula(ExcelReference target)
        {
            // Every exception is swallowed, so a failed clear leaves the cells as they were and
            // the caller is not told.
            try
            {
                Range resizeRange = ExcelUtilities.ConvertExcelReferenceToRange2(target);
                if (resizeRange.HasArray)
                {
                    resizeRange.CurrentArray.ClearContents();
                }
            }
            catch (Exception)
            {
                // catch any possible interop problems here because this method will be executed in a separate thread by the XLL RtdServer
            }
        }

        /// <summary>
        /// This happens not in the arrayformula function, but later as a queued macro
        /// </summary>
        private static void DoResize(ExcelReference target, string name = "")
        {
            Range resizeRange = ExcelUtilities.ConvertExcelReferenceToRange2(target);

            // The formula is read from the target's first cell, which the current array holds
            // whether the target is larger or smaller than it.
            var currentArray = resizeRange.Cells[1, 1].FormulaArray;

            // Clears the whole existing array the target belongs to, then enters the formula
            // again over the target. Unlike DeleteFormula, errors are not caught here: the
            // failing job is already dequeued, and jobs behind it stay queued for the next run.
            if (resizeRange.HasArray)
            {
                resizeRange.CurrentArray.ClearContents();
            }
            resizeRange.FormulaArray = currentArray;
        }
    }
}
