/*
 * Looks up, and caches per instance, the first active DTE environment whose department contains
 * "OPENAPI", from a JSON list fetched over HTTP. GetOpenApiActiveDteEnvironment is the only public
 * entry point. It calls GetTopologyEnvironments, which hides every failure behind a null return.
 * It then filters the list and stores the match in a field that later calls reuse without any new
 * request.
 */
using Newtonsoft.Json;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.DTO;
using OpenApiClientLib.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenApiClientLib.ServiceProxy
{
    public class TopologyService : ITopologyService
    {
        private readonly IHttpHelper _httpHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Stays null until a matching entry is found, so lookups that fail or find no match are
        /// repeated on every later call.
        /// </summary>
        private TopologyEnvironment _topologyEnvironment;

        public TopologyService(IHttpHelper httpHelper, ILogger logger)
        {
            _httpHelper = httpHelper;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the fetch fails or no entry matches; once a match is cached, the
        /// endpoint argument of later calls is ignored.
        /// </summary>
        public async Task<TopologyEnvironment> GetOpenApiActiveDteEnvironment(string topologyEndpointUrl)
        {
            if (_topologyEnvironment == null)
            {
                var topologyEnvironmens = await GetTopologyEnvironments(topologyEndpointUrl).ConfigureAwait(false);

                if (topologyEnvironmens != null)
                {
                    // Picks the first active DTE entry whose Department contains "OPENAPI" in any
                    // letter case. Entries with a null or empty department are excluded before
                    // ToUpperInvariant runs.
                    _topologyEnvironment = topologyEnvironmens.FirstOrDefault(obj =>
                        obj.IsActiveDte && !string.IsNullOrEmpty(obj.Department) && obj.Department.ToUpperInvariant().Contains("OPENAPI"));
                    // Nothing matched, so the field stays null and the next call fetches the list
                    // again.
                    if (_topologyEnvironment == null)
                        _logger.Log(LogLevel.Trace, "No active OpenApi DTE environment found. Topology service returns the response :" + JsonConvert.SerializeObject(topologyEnvironmens));
                }
                else
                    _logger.Log(LogLevel.Trace, "Empty response received from topology service :" + topologyEndpointUrl);
            }
            // Runs on every call, including cache hits and null results; a null result serializes
            // as the text "null".
            _logger.Log(LogLevel.Trace, "OpenApi DTE environment found:" + JsonConvert.SerializeObject(_topologyEnvironment));
            return _topologyEnvironment;
        }

        /// <summary>
        /// Returns null on a non-success status or any exception, including a malformed URL, since
        /// the Uri is built inside the try.
        /// </summary>
        private async Task<IEnumerable<TopologyEnvironment>> GetTopologyEnvironments(string topologyEndpointUrl)
        {
            try
            {
                _logger.Log(LogLevel.Trace, "Getting data for uri " + topologyEndpointUrl);

                var response = await _httpHelper.GetAsync(new Uri(topologyEndpointUrl), string.Empty).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    _logger.Log(LogLevel.Trace, "Response received from uri " + topologyEndpointUrl);
                    return JsonConvert.DeserializeObject<IEnumerable<TopologyEnvironment>>(responseContent);
                }
                else
                    _logger.Log(LogLevel.Trace, "Failed to get response from uri " + topologyEndpointUrl);
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the caller sees the same null as for a
                // non-success status.
                _logger.Log(LogLevel.Error, ex);
            }

            return null;
        }
    }
}
