// Stand-in for Excel-DNA's ExcelDna.Integration.Rtd (ExcelRtdServer and its Topic): see README.
// Excel's side of RTD (creating the server, connecting topics, recalculating the cells that use
// a topic, disconnecting topics no cell uses any more) is in Engine.cs.
using System.Collections.Generic;

namespace ExcelDna.Integration.Rtd
{
    public abstract class ExcelRtdServer
    {
        internal readonly Dictionary<string, Topic> Topics = new Dictionary<string, Topic>();

        public class Topic
        {
            internal readonly Feed Feed = new Feed();

            internal Topic() { }

            /// <summary>Stores the value; a changed value recalculates the cells that use the topic.</summary>
            public void UpdateValue(object value)
            {
                lock (Engine.Sync)
                {
                    if (Equals(Feed.Value, value)) return;
                    Feed.Value = value;
                }
                Engine.Notify(Feed);
            }

            /// <summary>Recalculates the cells that use the topic.</summary>
            public void UpdateNotify()
            {
                Engine.Notify(Feed);
            }
        }

        /// <summary>The returned value is the topic's value until it is updated.</summary>
        protected virtual object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues)
        {
            return ExcelError.ExcelErrorNA;
        }

        protected virtual void DisconnectData(Topic topic)
        {
        }

        protected virtual void ServerTerminate()
        {
        }

        internal object Connect(Topic topic, IList<string> topicInfo)
        {
            var newValues = true;
            return ConnectData(topic, topicInfo, ref newValues);
        }

        internal void Disconnect(Topic topic) => DisconnectData(topic);

        internal void Terminate() => ServerTerminate();
    }
}
