/*
 * Holds one access token string as a freely settable property.
 */
namespace OpenApiClientLib.DTO
{
    public sealed class ClientData
    {
        public string AccessToken { get; set; }
    }
}
