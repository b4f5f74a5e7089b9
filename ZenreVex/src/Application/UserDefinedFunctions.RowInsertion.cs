/*
 * Inserts worksheet rows above a range when any of its rows hold formulas, then walks the ranges
 * under every other refID in the shared subscription handler. The insert count runs from the first
 * row with formulas to the range's last row. If no row holds formulas, the range goes to
 * CheckAndClearRows instead. A failed insert is shown to the user and logged.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using ZenreVex.Application.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        private static void AdjustRowsForNewRange(Microsoft.Office.Interop.Excel.Range newRange, Object[,] dataArray, string refID)
        {           
            int rowsToAdjust = 0;
            int firstFormulaRow = 0;
            for (int index = 1; index <= newRange.Rows.Count; index++)
            {
                // Mixed formula and constant cells in a row make HasFormula come back as DBNull,
                // so that counts as a formula row too.
                if (newRange.Rows[index].HasFormula.GetType() == typeof(DBNull) || newRange.Rows[index].HasFormula)
                {
                    firstFormulaRow = index;
                    break;
                }
            }            
            if(firstFormulaRow > 0)
            {
                // Inclusive count from the first formula row to the end, e.g. 5 rows with formulas
                // first in row 3 gives (5 + 1) - 3 = 3.
                rowsToAdjust = (newRange.Rows.Count + 1) - firstFormulaRow;
            }
            
            if (rowsToAdjust > 0)
            {
                try
                {
                    for (int i = 0; i < rowsToAdjust; i++)
                    {
                        // Each pass inserts one whole row at the top-left cell's row, shifting
                        // that row and everything below down.
                        newRange.Worksheet.Rows[newRange.Cells[1, 1].Row].EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
                    }

                    
                    UpdateListOfRanges(rowsToAdjust, newRange, refID);
                }
                catch (Exception ex)
                {
                    // The dialog is modal, so the error is logged after the user closes it.
                    System.Windows.Forms.MessageBox.Show("You are trying to use two formulas with atleast one of them  as 'Subscription Formula' next to each other. Please use the subscription formula below the other", "Error with two formulas", MessageBoxButtons.OK);
                    _logger.Log(LogLevel.Error, ex);
                   
                }
            }
            else
            {
                // No row holds formulas, so nothing is inserted.
                CheckAndClearRows(newRange);
            }
        }

      
        private static void UpdateListOfRanges(int numberOfRowsInserted, Microsoft.Office.Interop.Excel.Range currentRange, string refID)
        {
           // Ranges are grouped by refID in a dictionary shared through the DI container.
           ConcurrentDictionary<string, List<Microsoft.Office.Interop.Excel.Range>> listOfRanges = DIEngine.Container.Resolve<ISubscriptionDataHandler>().ListOfRanges;
            var RefIDs = listOfRanges.Keys.ToList();
            RefIDs.ForEach(key =>
            {
                // Ranges filed under the caller's own refID are skipped.
                if(key != refID)
                {
                    var ranges = listOfRanges[key];
                    ranges.ForEach(range =>
                    {
                        int currentRowIndex = currentRange.Cells[1,1].Row;
                        // get the row value of the range
                        if((int)range.Cells[1,1].Row > currentRowIndex)
                        {
                            range = range.Cells[1,1].Offset[numberOfRowsInserted, 0];
                        }
                       
                    });
                }
                
            });
        }
    }
}
