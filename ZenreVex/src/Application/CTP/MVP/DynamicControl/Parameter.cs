/*
 * Describes one input field for the dynamic form: its label, whether it is required, which control
 * type renders it, and what items a drop-down lists.
 */
namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
    public class Parameter
    {
        public string Origin { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public string Summary { get; set; }

        /// <summary>
        /// True when PropertyType carries a non-empty LinkId. PropertyType must be set before this
        /// is read.
        /// </summary>
        public bool IsComplex => !string.IsNullOrEmpty(PropertyType.LinkId);
        public PropertyType PropertyType { get; set; }

        public ControlTypes ControlType { get; set; }
        public string Label { get; set; }

        public object DataSource { get; set; }

        public enum ControlTypes
        {
            TextBox = 0,
            DropDown = 1,
            CheckBox = 2
        }
    }
}
