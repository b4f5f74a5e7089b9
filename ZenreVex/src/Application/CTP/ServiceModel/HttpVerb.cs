namespace ZenreVex.Application.CTP.ServiceModel
{
    /// <summary>
    /// The kind of request a catalogued endpoint makes. Get is a plain query, written as an
    /// OpenAPIGetAutoResize formula; Subscription is a POST to a "subscriptions" URL, written as an
    /// OpenAPISubscribe formula.
    /// </summary>
    public enum HttpVerb
    {
        Get,
        Subscription
    }
}
