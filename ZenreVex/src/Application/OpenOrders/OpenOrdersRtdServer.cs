/*
 * Runs an Excel real-time data server that maps each order id to the topic Excel subscribed for
 * it. ConnectData stores the topic under the first topic argument, DisconnectData drops that
 * entry, and UpdateValue tells Excel to refresh the topic for a given id. The constructor places
 * the instance in the static Server field so other code can push order updates through it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ExcelDna.Integration.Rtd;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using Timer = System.Timers.Timer;

namespace ZenreVex.Application.OpenOrders
{
    public class OpenOrdersRtdServer : ExcelRtdServer
    {
        private readonly ILogger _logger;

        public static OpenOrdersRtdServer Server;

        private readonly ConcurrentDictionary<string, Topic> _topicsByOrderId = new ConcurrentDictionary<string, Topic>();

        public OpenOrdersRtdServer()
        {
            Server = this;
            _logger = DIEngine.Container.Resolve<ILogger>();
        }

        protected override object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues)
        {
            try
            {
                string orderId = topicInfo[0];
                _logger.Log(LogLevel.Debug, "Request for connect data for order id " + orderId);
                // TryAdd keeps the first topic for an id, so a second cell subscribing with the
                // same order id is not registered for updates.
                _topicsByOrderId.TryAdd(orderId, topic);
                _logger.Log(LogLevel.Debug, "order rtd topic created for id " + orderId);
                return base.ConnectData(topic, topicInfo, ref newValues);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.ToString());
                // This string becomes the cell's value instead of the exception reaching Excel.
                return "an error occured.";
            }
        }

        protected override void DisconnectData(Topic topic)
        {
            try
            {
                // If no entry holds this topic, the default pair has a null key, which TryRemove
                // rejects with an exception that is logged below.
                KeyValuePair<string, Topic> item = _topicsByOrderId.FirstOrDefault((item) => item.Value == topic);
                _topicsByOrderId.TryRemove(item.Key, out _);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"OpenOrderSubscription:Exception while disconnecting topic.{e}");
            }
            // Base cleanup runs whether or not the lookup succeeded.
            base.DisconnectData(topic);
        }

        public void UpdateValue(string orderId)
        {
            try
            {
                // Without a container the call returns without logging anything.
                if (DIEngine.Container == null)
                {
                    return;
                }

                if (_topicsByOrderId.ContainsKey(orderId)) {
                    _topicsByOrderId[orderId].UpdateNotify();
                }
                else
                {
                    _logger.Log(LogLevel.Warning, $"OpenOrder: topic does not exist for order id {orderId}");
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.ToString());
            }
        }

        public void TerminateServer()
        {
            ServerTerminate();
        }
    }
}
