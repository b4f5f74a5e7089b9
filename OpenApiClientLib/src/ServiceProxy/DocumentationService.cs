using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.DTO;
using OpenApiClientLib.Utilities;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenApiClientLib.ServiceProxy
{
    public class DocumentationService : ServiceBase, IDocumentationService
    {
        #region Private & Public fields

        /// <summary>
        /// Logger instance object
        /// </summary>
        private readonly ILogger _logger;

        #endregion Private & Public fields

        #region Constructor

        /// <summary>
        /// Instantiates the object.
        /// </summary>
        /// <param name="logger">Logger Object</param>
        /// <param name="httpHelper">Http helper used for requests</param>
        public DocumentationService(ILogger logger, IHttpHelper httpHelper)
            : base(httpHelper)
        {
            if (logger == null)
                throw new ArgumentNullException("logger");

            _logger = logger;
        }

        /// <summary>
        /// Gets the documentation JSON of a service group.
        /// </summary>
        /// <param name="serviceGroupURL">Documentation URL of the service group</param>
        /// <returns> Asynchronous Task consisting the documentation JSON, or an empty object when the request fails</returns>
        public virtual async Task<JObject> GetDocumentation(string serviceGroupURL)
        {
            // A malformed or relative address throws here, before the try block, so that failure
            // is not logged.
            var uri = new Uri(serviceGroupURL);
            try
            {
                _logger.Log(LogLevel.Trace, string.Format("Getting data for uri {0}", uri));

                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context.
                var response = await GetAsync(uri, null).ConfigureAwait(false);

                _logger.Log(LogLevel.Trace, response.IsSuccessStatusCode
                    ? string.Format("Documentation JSON received sucessfully for uri {0}", uri)
                    : string.Format("Documentation JSON could not be  received sucessfully for uri {0}", uri));

                // A non-success status is not an error here. The caller gets an object with no
                // properties and has to check for that.
                if (response.IsSuccessStatusCode)
                    return JObject.Parse(await response.Content.ReadAsStringAsync());
                else
                    return new JObject();
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while loading cache for documentation {0},exception:{1} ", uri, ex.Message), ex);
                // Transport and JSON parse failures are logged and then rethrown with their
                // original stack trace.
                throw;
            }
        }
        #endregion Services
    }
}
