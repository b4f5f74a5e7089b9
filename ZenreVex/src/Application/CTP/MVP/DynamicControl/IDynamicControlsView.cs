using System.Collections.Generic;

namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
    /// <summary>
    /// The inputs for an endpoint's request parameters, one per parameter, named by its label.
    /// </summary>
    public interface IDynamicControlsView
    {
        /// <summary>
        /// False when the last validation found a required input empty.
        /// </summary>
        bool IsValidated { get; }

        /// <summary>
        /// The text of the input with this name, or an empty string.
        /// </summary>
        string GetControlValue(string ctrlName);

        /// <summary>
        /// Replaces the inputs with one per parameter. A parameter whose label is a key of
        /// preFilledParameterValues starts with that value.
        /// </summary>
        void InitialiseDynamicControl(IEnumerable<Parameter> dynamicControls, Dictionary<string, string> preFilledParameterValues);
    }
}
