/*
 * Names a parameter's type. A non-empty LinkId makes the parameter complex.
 */
namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
   public class PropertyType
    {
        public string Name { get; set; }
        public string LinkId { get; set; }
    }
}
