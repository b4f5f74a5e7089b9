using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using OpenApiClientLib;
using OpenApiClientLib.Application;
using OpenApiClientLib.Reponse;
using OpenApiClientLib.Request;
using OpenApiClientLib.Utilities;
using ZenreVex.Core;
using ZenreVex.Core.SubscribeManager;
using ZenreVex.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        [ExcelFunction(Name = "OPENAPISUBSCRIBERTD")]
        public static object OpenApiSubscriberRTD(object uic)
        {
            try
            {
                //This uses the Excel Reference we already have with this user defined function.
                ExcelReference refcurrCell = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);

                //We need to get the power query object name from the entire string formula
                string formulaInCell = refcurrCell.GetFormula();

                // Only the text after the first comma is read as the name. For
                // =OPENAPISUBSCRIBERTD(123,"Pos") this yields "Pos" once the ")" and quotes are
                // removed. A first argument that itself contains a comma shifts the split.
                int indexOfProvidedName = formulaInCell.IndexOf(',');

                string subRefName = null;

                //Causes an error if : we just have the formula with nothing in the ,. Because then we get ")"
                if (indexOfProvidedName > 0)
                {

                    //Sometimes the value can be entered with ", "
                    subRefName = formulaInCell.Substring(indexOfProvidedName + 1);

                    //This will remove the closing )
                    subRefName = subRefName.Replace(")", string.Empty);

                }

                //Check if the value we are given actually is json
                if (subRefName != null && !IsValidJson(subRefName))
                {
                    //We have a name
                    subRefName = subRefName.Replace("\"", "");
                }
                else
                {
                    //We do not have a name that we were provided, but we have json, so we set it to unique ExcelReference.
                    subRefName = (string)XlCall.Excel(XlCall.xlfReftext, refcurrCell, true);


                    //It appears that we need to take in account that the Excel reference will change
                    //if we move the workbook around. As such we can add an extra unique value of time when we write it

                    string uniqueTimeStamp = DateTime.Now.ToString("yyyyMMddHHmmssffff");
                    // Generated keys are the cell's reference text, then ":", then a timestamp.
                    // The ":" is what the duplicate check relies on to treat a key as generated
                    // rather than typed by the user.
                    subRefName = subRefName + ":" + uniqueTimeStamp;

                }

                //Has to be checked again since subRefName might be null
                if (subRefName == null || subRefName.Length <= 0)
                {
                    throw new Exception("Subscription names cannot be empty.");
                }
                else
                {
                    //Note, for now (2019-04-06) we just allow 1 object if something is
                    //already in the dictionary. This will throw an error -> a unique error
                    if (UserDefinedFunctionsRTD._subRefGraphPairs.ContainsKey(subRefName))
                    {
                        //Hack. Somehow multiple calls happen and then the 2nd call
                        //(at a later time) comes inside here. It should not
                        //happen since we have that value in the dictionary

                        if (subRefName.Contains(":"))
                        {
                            //This will never ever contain a ":" so we know why the error is this.

                            string[] arraySubRef = subRefName.Split(':');


                            // The formula is rewritten to the part before the first ":". Execution
                            // then continues with the same duplicate key.
                            refcurrCell.SetFormulaString("=OPENAPISUBSCRIBERTD(\"" + arraySubRef[0] + "\")");
                        }
                        else
                        {
                            throw new Exception("Duplicate Subscription Names are not allowed. You will have to reformat the formula in the cell in order to make it work");
                        }

                    }
                }

                // Invalid parameters return #N/A before anything is stored.
                if (!ValidateParametersAndFindUniqueValue(uic, out var uniqueValue))
                {
                    //We use the invalid code.
                    return ExcelError.ExcelErrorNA;
                }

                //This will do a search through the already existing subscribtions for any subscriptions with the same uniqueValue
                var match = DataBaseStoredObjects
                    .MasterSubscriptions[_currentSubscribeType]
                    .Where(p =>
                            p.Value.Values.Any(e =>
                                {
                                    // Every stored subscription must carry the identifier
                                    // property. If it is missing, ToString throws and the cell
                                    // shows "ERROR".
                                    var refIdElement = ((JObject)e).GetValue(_uniqueIdentifier, StringComparison.InvariantCultureIgnoreCase)
                                    .ToString();

                                    return refIdElement == (dynamic)uic;
                                }))
                    .ToList();

                // An existing subscription for the same uic is reused instead of opening a second
                // stream. Its dictionary key becomes the RTD topic.
                if (match.Count > 0)
                {
                    XlCall.Excel(XlCall.xlUDF, "OPENAPISUBSCRIBERTD");
                    return RTD.Excel(_defaultRTDFunction, null, match.First().Key.ToString(), uic.ToString());
                }

                var contextId = DataBaseStoredObjects.GetContextid;

                //We create the String for subscription.
                System.Guid g = Guid.NewGuid();

                // The footer carries the excel reference so the array writer can recognise this
                // subscription's formula in the sheet.
                ConcurrentDictionary<string, JToken> footer = new ConcurrentDictionary<string, JToken>();
                footer["excelRef"] = subRefName;

                ConcurrentDictionary<string, JToken> subscribeArguments = new ConcurrentDictionary<string, JToken>();
                // Combining the type with a new Guid gives each subscription its own referenceId,
                // which also serves as the RTD topic.
                subscribeArguments["referenceId"] = _currentSubscribeType.ToString() + g.ToString();
                subscribeArguments["contextId"] = contextId;
                subscribeArguments["footer"] = JToken.FromObject(footer);
                subscribeArguments["uic"] = JToken.FromObject(uic);

                //Store our subscription and info related to it before returning the function.
                DataBaseStoredObjects.MasterSubscriptions[_currentSubscribeType].TryAdd(subRefName, subscribeArguments);

                XlCall.Excel(XlCall.xlUDF, "OPENAPISUBSCRIBERTD");

                string urlString = subscribeArguments["referenceId"].ToString();
                object rtdReturn = RTD.Excel(_defaultRTDFunction, null, urlString, uic.ToString());

                return rtdReturn;
            }
            catch (HttpRequestException hre)
            {
                _logger.Log(LogLevel.Error, hre);
                // Failures are returned as text so the cell shows a readable status instead of an
                // Excel error.
                return "FAILED_HTTP";
            }
            catch (RenmebexApiException se)
            {
                _logger.Log(LogLevel.Error, se);
                return se.Message;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Fatal, e);
                return "ERROR";
            }
        }

        [ExcelFunction(Name = "OPENAPISUBSCRIBERTD")]
        public static void OpenApiSubscriberRTD(object uic, object notUsed)
        {
            //Get Post Function inputs
            ExcelReference currentCell = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);


            object[,] returnData = RTDUtilities.FormatRTDDataForSubscription((string)uic, _currentSubscribeType, _uniqueIdentifier);
            //Handle array return, and get ref for Responses dictionary
            var excelRefId = ((JObject)DataBaseStoredObjects.MasterSubscriptions[_currentSubscribeType][(string)uic])
                .GetValue("footer")?
                .ToObject<Dictionary<string, string>>()?["excelRef"];


            //Check if we need to alter the layout of the subscription output - simple arrays
            var uniqueValue = uic?.ToString();

            //Wait a cycle for array to update
            Thread.Sleep(5);

            //Getting this range object can fail
            if (currentCell.SheetId == IntPtr.Zero)
            {
                if (ExcelDnaUtil.Application == null)
                {
                    //This is for unit tests.
                    return;
                }
            }
            else
            {
                //Check if this was cleared. If it was we will clear it.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    //We need to get the current range that the subscription is in in case the user has inserted rows on top
                    //of this array and moved it around.
                    Range thisCell = ExcelUtilities.ConvertExcelReferenceToRange2(currentCell);

                    // HasArray returns DBNull for a mixed range, and using DBNull as a bool would
                    // throw, so its type is tested first.
                    if (!(thisCell.HasArray?.GetType() == typeof(DBNull)) && thisCell.HasArray)
                    {
                        string arrayVersion = thisCell.FormulaArray as string;

                        if (arrayVersion == null)
                        {
                            return;
                        }

                        // The array is only cleared when its formula belongs to this
                        // subscription's excelRef, so any other array placed here is left
                        // untouched.
                        if (arrayVersion.StartsWith("=OPENAPISUBSCRIBERTD(\"" + excelRefId + "\"", StringComparison.OrdinalIgnoreCase))
                        {
                            CheckAndClearRows(thisCell);
                            thisCell.CurrentArray.ClearContents();
                        }
                    }
                });

                // Because this branch always returns, the array-writing block below runs only when
                // the caller's SheetId is zero and an Application exists.
                return;
            }

            //Code block to process subscription arrays
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    // More than one row is required. Null or single-row data goes to the clearing
                    // branch.
                    if (returnData != null && returnData.GetLength(0) > 1 && ArrayDataHelper.GetRefinedArray(returnData) is object[,] dataValues)
                    {
                        Range currentRange = FindNewRangeIfUpdated(ExcelUtilities.ConvertExcelReferenceToRange2(currentCell), excelRefId);

                        // These are counts minus one because Offset runs from the first cell to
                        // the last. For 5x3 data the offset is (4,2), giving a 5x3 range.
                        var rows = dataValues.GetLength(0) - 1;
                        var cols = dataValues.GetLength(1) - 1;

                        var currentCellInRange = currentRange.Cells[2, 1];
                        var worksheet = currentRange.Worksheet;

                        // The data starts on the third row of the current range. With the range
                        // starting at B2, that is B4, so 5x3 data fills B4:D8.
                        var nextCell = worksheet.Range[currentCellInRange.Offset[1]];

                        var newSubscriptionRange = worksheet.Range[nextCell, nextCell.Offset[rows, cols]];

                        AdjustRowsForNewRange(newSubscriptionRange, dataValues, excelRefId);


                        //We then find if there needs to be changed to the current range before proceeceding

                        currentRange = FindNewRangeIfUpdated(ExcelUtilities.ConvertExcelReferenceToRange2(currentCell), excelRefId);

                        currentCellInRange = currentRange.Cells[2, 1];

                        var nextCell2 = currentRange.Worksheet.Range[currentCellInRange.Offset[1]];


                        var newRangeValue = currentRange.Worksheet.Range[nextCell2, nextCell2.Offset[rows, cols]];

                        // The text format is set before Value2 is assigned so that IDs and codes
                        // keep their exact characters instead of being converted to numbers or
                        // dates.
                        newRangeValue.Columns.NumberFormat = "@";
                        //We call this method to colour the range if need be
                        SetRangeErrorCheckingOption(newRangeValue);
                        newRangeValue.Value2 = dataValues;
                        newRangeValue.Cells.HorizontalAlignment = XlHAlign.xlHAlignLeft;



                        // The written range is recorded so later calls of FindNewRangeIfUpdated
                        // can count its rows.
                        UpdateSubscriptionRangeCollection(excelRefId, uniqueValue, newRangeValue);
                    }
                    else
                    {
                        CheckAndClearRows(ExcelUtilities.ConvertExcelReferenceToRange2(currentCell));

                        // With no range given, the record reflects that nothing is shown for this
                        // subscription.
                        UpdateSubscriptionRangeCollection(excelRefId, uniqueValue);

                    }
                }
                catch (Exception ex)
                {
                    // Exceptions inside the queued macro are logged only, because nothing is
                    // waiting on its result.
                    _logger.Log(LogLevel.Error, ex);
                }
            });

        }



        //We provide a method to know if the ranges has been updated since we last
        //wrote to it. This method is a unique version where there will only be 1 listed Range
        //in the collection BECAUSE we only allow 1 datatype per subscription. For example
        //the only subscription with this will be Open Positions, where there will not exist 1 subscription
        //with many instances.

        //If there would be more datatypes interacting with the subscription then this could become more complicated 
        private static Range FindNewRangeIfUpdated(Range currentRange, string refID)
        {
            //We have to return the current valid range if another range was updated.
            var updatedRanges = DataBaseStoredObjects
                .GetSubscriptionToRangesCollection(_currentSubscribeType);

            // This adds up the rows of every other subscription's ranges that sit above this one.
            // Ranges of 4 and 6 rows above give 10.
            int numberOfRowsInserted = 0;
            updatedRanges
                .Keys
                .Where(key => key != refID)
                .ToList()
                .ForEach(key =>
                {
                    updatedRanges[key]
                        .ForEach(r =>
                        {
                            if (currentRange.Row > r.Row)
                            {
                                numberOfRowsInserted += r.Rows.Count;
                            }

                        });
                });


            // When refID is absent, FirstOrDefault returns a default pair whose Key is null.
            var kvpPair = updatedRanges.FirstOrDefault(x => x.Key == refID);

            if (string.IsNullOrEmpty(kvpPair.Key))
            {
                return currentRange;
            }

            if (kvpPair.Value.Count == 0)
            {
                return currentRange;
            }
            else
            {
                Range possibleRange = kvpPair.Value.First();

                // The search walks down from the stored range, checking column A on each row,
                // until it finds this subscription's array formula or the adjusted row reaches the
                // current row.
                while (possibleRange.Row + numberOfRowsInserted < currentRange.Row)
                {
                    var newRow = possibleRange.Row + numberOfRowsInserted + 1;
                    // The inserted rows shift the start once; later passes step one row.
                    numberOfRowsInserted = 0;

                    var possibleCell = ((Worksheet)possibleRange.Worksheet).Cells[(object)newRow, (object)1];



                    possibleRange = ((Worksheet)possibleRange.Worksheet).Range[possibleCell, possibleCell.Offset[possibleRange.Rows.Count - 1, possibleRange.Columns.Count - 1]];

                    if (!(possibleRange.HasArray?.GetType() == typeof(DBNull)) && possibleRange.HasArray && possibleRange.FormulaArray is string arrayVersion)
                    {
                        if (arrayVersion.StartsWith("=" + _defaultRTDFunction + "(\"" + refID, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                    }

                }


                // If no match is found, the result falls back to A1 of the current sheet, not to
                // currentRange.
                if (!(possibleRange.HasArray?.GetType() == typeof(DBNull)) && possibleRange.HasArray && possibleRange.FormulaArray is string arrayVersions)
                {
                    if (arrayVersions.StartsWith("=" + _defaultRTDFunction + "(\"" + refID, StringComparison.OrdinalIgnoreCase))
                    {
                        return possibleRange;
                    }
                }






                //If it is still not found then we return the first cell of the sheet.
                return ((Worksheet)currentRange.Worksheet).Range["A1"];


            }

        }
    }
}
