namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
    /// <summary>
    /// A member of a documented data type. A non-empty PropertyType.LinkId points at the contract
    /// of the member's own type.
    /// </summary>
    public class Member
    {
        public string Name { get; set; }

        public bool Required { get; set; }

        public PropertyType PropertyType { get; set; }
    }
}
