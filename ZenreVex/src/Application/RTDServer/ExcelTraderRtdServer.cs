/*
 * Excel RTD server used to trigger recalculation. Each connected topic is stored under a key built
 * from its first two topic strings, and UpdateTopic pushes a new GUID to matching topics so Excel
 * recalculates the cells that use them. The static Server field exposes the most recently built
 * instance to other code. The constructor resolves its services from DIEngine.Container, so the
 * container must already exist.
 */
using ExcelDna.Integration.Rtd;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using ZenreVex.Application.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ZenreVex.Application.RTDServer
{
    public class ExcelTraderRtdServer : ExcelRtdServer
    {
        public static ExcelTraderRtdServer Server;
        private ISubscriptionDataHandler _excelSubscriptionHandler;
        private readonly ILogger _logger;
        private ApiClient _apiClient;
        /// <summary>
        /// Topics keyed "first|second" from their topic strings, as built in ConnectData.
        /// </summary>
        private readonly ConcurrentDictionary<string, Topic> _topicsById = new ConcurrentDictionary<string, Topic>();
        public ExcelTraderRtdServer()
        {
            Server = this;
            _logger = DIEngine.Container.Resolve<ILogger>();
            _apiClient = DIEngine.Container.Resolve<ApiClient>();
        }
        protected override object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues)
        {
            // topicInfo must hold at least two strings. For example, "R1" and "A5" give the key
            // "R1|A5". A topic connected again with the same key replaces the earlier one.
            string uniqueId = topicInfo[0] + "|" + topicInfo[1];
            // Resolved again on each connection, so it follows the current container.
            _excelSubscriptionHandler = DIEngine.Container.Resolve<ISubscriptionDataHandler>();
            _topicsById[uniqueId] = topic;
            return base.ConnectData(topic, topicInfo, ref newValues);
        }

        public void DisConnectRtd()
        {
            // DisconnectData does not remove entries, so the map is cleared after the loop.
            foreach (var item in _topicsById)
            {
                DisconnectData(item.Value);
            }
            _topicsById.Clear();
        }

        protected override void DisconnectData(Topic topic)
        {
            base.DisconnectData(topic);
        }

        public void UpdateTopic(string refId, string uniqueId)
        {
            try
            {
                // The key is built the same way as in ConnectData, so "R1" and "A5" find "R1|A5".
                // An unknown key does nothing.
                string topicId = refId + "|" + uniqueId;
                if (_topicsById.TryGetValue(topicId, out Topic value))
                {
                    // A new GUID always differs from the previous value, so Excel sees a change
                    // and recalculates.
                    value.UpdateValue(Guid.NewGuid().ToString());
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as Critical and not rethrown to the caller.
                _logger.Log(LogLevel.Critical, ex.ToString());
            }
        }

        public int UpdateTopic(string refId)
        {
            int result = 0;
            try
            {
                // Matches every key "refId|...". Returns the number of matched topics, or 0 if the
                // lookup throws before counting.
                var topics = _topicsById.Where((item) => item.Key.StartsWith(refId + "|")).Select(item => item.Value);
                // With keys "R1|A5", "R1|B2" and "R10|C3" and refId "R1", the result is 2, because
                // "R10|" does not start with "R1|". The lazy query is run once to count the topics
                // and once more to update them.
                result = topics.Count();
                foreach (Topic value in topics)
                {
                    value.UpdateValue(Guid.NewGuid().ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Critical, ex.ToString());
            }

            return result;
        }
    }
}
