using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.JsonService;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OpenApiClientLib.Contract
{
    /// <summary>
    /// Turns a JSON reply into a grid with one column per requested path.
    /// </summary>
    public interface IJsonConverterService
    {
        Task<object[,]> ConvertJsonHierarchyTo2DArray(JToken jtoken, List<string> requestedColumns, string url, string uniqueKey = "", string uniqueValue = "");
    }

    /// <summary>
    /// Chooses how the rows of an endpoint's array data are built.
    /// </summary>
    public interface IStrategyProvider
    {
        ArrayDataStrategy GetArrayDataStrategy(string uri);
    }

    /// <summary>
    /// Reads a service group's documentation.
    /// </summary>
    public interface IDocumentationService
    {
        Task<JObject> GetDocumentation(string serviceGroupURL);
    }

    /// <summary>
    /// What the add-in's views read from the signed-in client.
    /// </summary>
    public interface IApiClient
    {
        ClientContext ClientContext { get; }
    }
}
