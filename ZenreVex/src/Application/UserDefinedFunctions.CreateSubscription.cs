/*
 * Posts a subscription request for an Excel RTD call and turns the reply into a snapshot. The
 * resolved subscription handler and the shared API client are both used, and the POST runs on a
 * pool thread inside a Task. On success it parses the JSON, fills in a missing reference id, logs,
 * and stores the snapshot and URL in the handler. On failure it logs and throws, so the returned
 * Task faults.
 */
namespace ZenreVex.Application
{
    using Microsoft.Practices.Unity;
    using Newtonsoft.Json;
    using OpenApiClientLib.Application;
    using OpenApiClientLib.Contract;
    using OpenApiClientLib.Models.Dynamic;
    using ZenreVex.Application.Contracts;
    using ZenreVex.Utilities;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using ExcelDna.Integration;

    public partial class UserDefinedFunctions
    {
        #region Public Methods

        /// <summary>
        /// Creates subscription and get the openapi snapshot
        /// </summary>
        /// <param name="generatedRefId">Reference Id generated from Excel.</param>
        /// <param name="body">Body Json</param>
        /// <param name="uri">uri of the openapi</param>
        /// <returns>subscription snapshot and reference id</returns>
        public static Task<SubscriptionResponseDynamic> CreateSubscription(string generatedRefId, string body, string uri)
        {
            // Resolved on the calling thread, before the Task starts, and captured by the lambda.
            ISubscriptionDataHandler excelSubscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();

            // Task.Run moves the blocking .Result calls below onto a pool thread instead of the
            // caller's thread.
            return Task.Run(() =>
            {
                try
                {
                    // Re-resolved on every call and stored in the shared static field that other
                    // members of this partial class also use.
                    _apiClient = DIEngine.Container.Resolve<ApiClient>();
                    HttpResponseMessage response = _apiClient.ExcelHttpService.Post(uri, body).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string openApiResult = response.Content.ReadAsStringAsync().Result;
                        SubscriptionResponseDynamic subscribeResponse = JsonConvert.DeserializeObject<SubscriptionResponseDynamic>(openApiResult);
                        // Some like prices subscription where refernce id is not received from 
                        // openapi. We need to genereate reference id and send back to excel.
                        if (string.IsNullOrEmpty(subscribeResponse.ReferenceId))
                        {
                            _logger.Log(LogLevel.Warn, "Reference Id not found in snapshot. Need to check Url:" + uri);
                            // Falls back to the Excel-generated id so the snapshot still carries a
                            // reference id.
                            subscribeResponse.ReferenceId = generatedRefId;
                        }

                        _logger.Log(LogLevel.Warn, "Excel RTD:Snapshot- Url:" + uri + ",refernceId: " + subscribeResponse.ReferenceId);

                        _logger.Log(LogLevel.Info, "Excel RTD:Snapshot- Url:" + uri + ",body " + body + ",snapshot-" + openApiResult);

                        excelSubscriptionHandler.AddSnapShot(subscribeResponse);
                        // The URL is recorded under generatedRefId, which can differ from the
                        // ReferenceId the server returned.
                        excelSubscriptionHandler.AddUrlForRef(uri, generatedRefId);
                        return subscribeResponse;
                    }
                    else
                    {
                        _logger.Log(LogLevel.Error, "Excel RTD:Subscription could not be created- Url:" + uri + ",body " + body + ",response-" + response.Content.ReadAsStringAsync().Result);
                        // A non-success status becomes an exception carrying the parsed error
                        // text, which the catch below logs again.
                        throw new ApplicationException(ExcelUtilities.ParseErrorMessage(response));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, ex);
                    // Rethrowing faults the returned Task, so awaiting callers see the original
                    // exception.
                    throw;
                }
            });
        }


        #endregion Public Methods
    }
}
