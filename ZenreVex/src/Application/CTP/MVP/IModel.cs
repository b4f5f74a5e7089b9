using System.Collections.Generic;
using System.ComponentModel;
using ZenreVex.Application.CTP.ServiceModel;

namespace ZenreVex.Application.CTP.MVP
{
    /// <summary>
    /// The formula builder's state for the chosen endpoint: its fields, the request it makes and
    /// the formula that request gives.
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Fields that can still be chosen.
        /// </summary>
        BindingList<string> Columns { get; set; }

        string Url { get; set; }

        /// <summary>
        /// A subscription's arguments as "Name:Value" pairs joined by commas.
        /// </summary>
        string Arguments { get; set; }

        /// <summary>
        /// Fields chosen for the formula, in the order they were added.
        /// </summary>
        BindingList<string> AddedColumns { get; set; }

        string Description { get; set; }

        /// <summary>
        /// The field groups the chosen fields need.
        /// </summary>
        List<string> FieldGroups { get; }

        HttpVerb EndpointType { get; set; }

        /// <summary>
        /// The field groups the endpoint offers.
        /// </summary>
        List<string> PossibleFieldGroups { get; set; }

        string GetFormula(bool includeHeader);
    }
}
