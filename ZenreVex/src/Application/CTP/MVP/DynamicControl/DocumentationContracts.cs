using System.Collections.Generic;

namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
    /// <summary>
    /// One entry of a service group documentation's DataTypeContracts: a data type, found by its
    /// PropertyType.LinkId, and its members. For an enum the members are its values.
    /// </summary>
    public class DocumentationContracts
    {
        public PropertyType PropertyType { get; set; }

        public List<Member> Members { get; set; }

        public bool IsArray { get; set; }

        public bool IsEnum { get; set; }
    }
}
