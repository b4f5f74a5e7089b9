/*
 * Collects the services of one ServiceGroup value and orders groups by that enum's declaration
 * order, so sorting places Portfolio first and ValueAdd last.
 */
using System;
using System.Collections.Generic;

namespace ZenreVex.Application.CTP.ServiceModel
{
    public class ServicesGroup : IComparable<ServicesGroup>
    {
        public ServicesGroup(ServiceGroup serviceGroupType)
        {
            this.Services = new List<Service>();
            this.ServiceGroupType = serviceGroupType;
        }

        public ServiceGroup ServiceGroupType { get; private set; }

        public List<Service> Services { get; private set; }

        /// <summary>
        /// The result is never 0: equal group types return 1, so each of two same-type groups
        /// compares greater than the other. A null argument throws when its type is read.
        /// </summary>
        public int CompareTo(ServicesGroup elementToCompare)
        {

            if (elementToCompare.ServiceGroupType > this.ServiceGroupType)
            {
                return -1;
            }
            return 1;
        }
    }
}
