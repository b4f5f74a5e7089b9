using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using OpenApiClientLib.ServiceProxy;

namespace OpenApiClientLib.Application
{
    /// <summary>
    /// The services of one session over one client context.
    /// </summary>
    public class ApiClient : IApiClient
    {
        public ApiClient(ClientContext clientContext, PortfolioService portfolioService, ExcelHttpService excelHttpService)
        {
            ClientContext = clientContext;
            PortfolioService = portfolioService;
            ExcelHttpService = excelHttpService;
        }

        public ClientContext ClientContext { get; }
        public PortfolioService PortfolioService { get; }
        public ExcelHttpService ExcelHttpService { get; }

        /// <summary>
        /// Raised when a call of the session's services fails.
        /// </summary>
        public event HttpErrorHandler OnHttpError
        {
            add { PortfolioService.OnHttpError += value; ExcelHttpService.OnHttpError += value; }
            remove { PortfolioService.OnHttpError -= value; ExcelHttpService.OnHttpError -= value; }
        }
    }
}
