/*
 * Contract for asynchronous HTTP calls that return a result of reference type T. SendAsync takes
 * the HTTP method explicitly, and the Get and Post overloads name it themselves.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenApiSecurityLib.Models
{
    public interface IRestClient
    {
        Task<T> GetAsync<T>(string resource) where T : class;
        Task<T> GetAsync<T>(string resource, object urlContent, object headers) where T : class;
        Task<T> PostAsync<T>(string resource) where T : class;
        Task<T> PostAsync<T>(string resource, object urlContent, object headers) where T : class;
        Task<T> SendAsync<T>(string resource, HttpMethod method, object urlContent, object headers) where T : class;
    }
}
