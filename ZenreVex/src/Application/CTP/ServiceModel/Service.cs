/*
 * Names one service in a ServicesGroup and holds its endpoints in a list that starts empty and is
 * filled by callers through EndPoints.
 */
namespace ZenreVex.Application.CTP.ServiceModel
{
    using System.Collections.Generic;

    public class Service
    {
        public Service(ServicesGroup parentServiceGroup, string name)
        {
            this.ParentServiceGroup = parentServiceGroup;
            this.Name = name;
            this.EndPoints = new List<EndPoint>();
        }

        public ServicesGroup ParentServiceGroup { get; private set; }

        public string Name { get; private set; }

        public IList<EndPoint> EndPoints { get; private set; }
    }
}
