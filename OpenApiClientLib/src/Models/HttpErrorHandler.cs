namespace OpenApiClientLib.Models
{
    /// <summary>
    /// Raised with the status and the response of a failed HTTP call.
    /// </summary>
    public delegate void HttpErrorHandler(object sender, HttpErrorEventArgs e);
}
