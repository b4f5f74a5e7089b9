/*
 * Excel RTD server that lets code refresh balance cells by key. Excel creates the instance, which
 * records itself in a static field. Each topic is stored under its first topic argument as Excel
 * connects it, and UpdateValue asks Excel to refresh the topic for a key.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using System.Collections.Generic;
using System.Collections.Concurrent;
using OpenApiClientLib.Models;
using OpenApiClientLib.Models.AccountBalance;
using OpenApiClientLib.Utilities;
using ZenreVex.Application.Accounts;
using ZenreVex.Utilities;

namespace ZenreVex.Application.AccountBalances
{
    public class BalancesRtdServer:ExcelRtdServer
    {
        /// <summary>
        /// Holds the last instance built, and stays null until Excel creates the server.
        /// </summary>
        private static BalancesRtdServer _server;

        public static BalancesRtdServer Server => _server;

        private readonly ConcurrentDictionary<string, Topic> _balanceRtdTopics =
            new ConcurrentDictionary<string, Topic>();

        public BalancesRtdServer()
        {
            _server = this;
        }

        protected override object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues)
        {
            var refIdPrefix = topicInfo[0];

            // Topics are keyed by the first topic argument. The topic connected last for a key
            // replaces an earlier one, which Excel has disconnected.
            _balanceRtdTopics[refIdPrefix] = topic;

            return base.ConnectData(topic, topicInfo, ref newValues);
        }

        public void UpdateValue(string refIdPrefix)
        {
            // An unknown key does nothing, so an update sent before Excel connects its topic is
            // dropped.
            if (_balanceRtdTopics.TryGetValue(refIdPrefix, out Topic topic))
            {
                topic.UpdateNotify();
            }
        }
    }
}
