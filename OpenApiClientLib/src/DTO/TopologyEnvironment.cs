/*
 * Holds three settable values: an active flag, a department and an id.
 */
namespace OpenApiClientLib.DTO
{
    public class TopologyEnvironment
    {
        public bool IsActiveDte { get; set; }
        public string Department { get; set; }
        public string EnvId { get; set; }
    }
}
