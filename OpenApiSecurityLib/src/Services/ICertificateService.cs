namespace OpenApiSecurityLib.Services
{
    /// <summary>
    ///     Represents the certificate validation service responsible for handling
    ///     SSL certificate validation processes.
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>
        ///     Initiates the certificate validation process by invoking the appropriate
        ///     certificate validation strategy through the certificate acquisition service.
        /// </summary>
        void Start();

        /// <summary>
        /// Counterpart to Start; it ends the certificate validation that Start put in place.
        /// </summary>
        void Stop();
    }
}
