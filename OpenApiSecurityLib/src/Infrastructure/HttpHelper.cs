/*
 * Joins a base URL and a path segment with exactly one slash between them. For example, "a" and
 * "b" give "a/b", and "a/" and "b" also give "a/b".
 */
namespace OpenApiSecurityLib.Infrastructure
{
    public static class HttpHelper
    {
        public static string AddToUrlPath(string baseUrl, string extra)
        {
            if (baseUrl.EndsWith("/"))
                return $"{baseUrl}{extra}";

            return $"{baseUrl}/{extra}";
        }
    }
}
