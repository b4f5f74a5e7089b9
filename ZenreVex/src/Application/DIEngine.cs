/*
 * Builds the application's Unity container in one static Register call and tears it down in
 * Release. Register first releases any existing container, then maps interfaces and concrete
 * types, most under ContainerControlledLifetimeManager so each resolves to one shared instance for
 * the container's life. The config setting is resolved early because later registrations copy URLs
 * from it, and in the Playground environment the config implementation is swapped before those
 * reads. Release stops the certificate service, logs, and disposes the container under a lock,
 * leaving Container null until Register runs again.
 */
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using OpenApiClientLib;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.JsonService;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.Utilities;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Services;
using ZenreVex.Application.AccountBalances;
using ZenreVex.Application.Contracts;
using ZenreVex.Application.CTP;
using ZenreVex.Application.CTP.MVP.Help;
using ZenreVex.Application.ExcelFormula;
using ZenreVex.Application.Handlers;
using ZenreVex.Application.InstrumentSearch;
using ZenreVex.Application.RTDServer;
using ZenreVex.Application.SampleService;
using ZenreVex.Hyperlinks;
using ZenreVex.SectionHandlers;
using ZenreVex.Services;
using ZenreVex.Utilities;
using ZenreVex.Utilities.Formatters;
using Settings;
using System;
using System.Linq;

namespace ZenreVex.Application
{
    /// <summary>
    /// Class for dependency injection registration
    /// </summary>
    public class DIEngine
    {
        /// <summary>
        /// Shared by the whole process. It is null before the first Register and after Release, and
        /// only the methods here replace it.
        /// </summary>
        public static UnityContainer Container { get; private set; }

        /// <summary>
        /// Can be called again to rebuild everything. Objects resolved from the previous container
        /// belong to a disposed container afterwards.
        /// </summary>
        public static void Register()
        {
            // The old container is released, which stops its certificate service, before a fresh
            // one is created.
            if (Container != null) DIEngine.Release();

            Container = new UnityContainer();

            #region Register singletons to implementations

            // Registered without a lifetime manager, so Unity builds a new instance on every
            // resolve.
            DIEngine.Container.RegisterType<IDocumentationService, DocumentationService>();
            DIEngine.Container.RegisterType<ILogger, NLogger>();

            // ContainerControlledLifetimeManager makes the container create one instance on first
            // resolve and return that same instance afterwards.
            DIEngine.Container.RegisterType<LoginWindowManager, LoginWindowManager>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<WorkSheetInstances, WorkSheetInstances>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ModifyRegistry, ModifyRegistry>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ITokenStorageService, TokenStorageService>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<StreamingClientV2, StreamingClientV2>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IStreamingHandler, ExcelStreamingHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IStreamingHandlerV2, ExcelStreamingHandlerV2>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ICertificateService, CertificateService>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IResetSubscriptionsHandler, ResetSubscriptionsHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IHeartBeatHandler, HeartBeatHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IRestClient, RestClient>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ITopologyService, TopologyService>(new ContainerControlledLifetimeManager());

            DIEngine.Container.RegisterType<IConfigSetting, ConfigSettings>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IHttpHelper, HttpHelpers>(new ContainerControlledLifetimeManager());

            // Resolved now, not lazily, because its values are copied into constructor arguments
            // below, so later changes to it do not reach those registrations.
            IConfigSetting configSetting = DIEngine.Container.Resolve<IConfigSetting>();
            RenmebexEnvironment env = RenmebexEnvironment.PROD;
            // If the environment string does not parse, parsed is false, the branch is skipped and
            // the default config stays.
            bool parsed = Enum.TryParse(configSetting.GetEnvironment(), out env);
            if (parsed && env == RenmebexEnvironment.Playground) // only switch for testing dev environment in playground
            {
                // Clears the instance cached by the existing registration's lifetime manager, so
                // the one resolved above is dropped before the type is mapped again. First finds a
                // match because the mapping was registered just above.
                DIEngine.Container.Registrations.Where(p => p.RegisteredType == typeof(IConfigSetting)).First().LifetimeManager.RemoveValue();
                DIEngine.Container.RegisterType<IConfigSetting, DteConfigSettings>(new ContainerControlledLifetimeManager());
                // Reassigned so that the SSO and ClientContext registrations below read the
                // playground values.
                configSetting = DIEngine.Container.Resolve<IConfigSetting>();
            }

            #endregion

            // InjectionConstructor fixes the constructor arguments at registration time. The
            // SecurityConfig is built once from the current settings, and the logger, token
            // storage and rest client are resolved now and passed in. ILogger is transient, so
            // this service gets its own logger instance.
            DIEngine.Container.RegisterType<ISsoService, SsoService>(new ContainerControlledLifetimeManager(), new InjectionConstructor(
                new SecurityConfig
                {
                    AppKey = AppSettings.ApplicationKey,
                    AppSecret = AppSettings.ApplicationSecret,
                    LogOutUrl = configSetting.LogOutUrl,
                    AppUrl = configSetting.ApplicationUrl,
                    AuthServerUrl = configSetting.AuthorizationServerUrl,
                    BaseUrl = configSetting.SsoIdentityProviderUrl,
                    HostUrl = configSetting.HostUrl
                },
                DIEngine.Container.Resolve<ILogger>(),
                DIEngine.Container.Resolve<ITokenStorageService>(),
                DIEngine.Container.Resolve<IRestClient>()));

            // Projects the certificate section entries to base URLs and public key hashes. The
            // LINQ sequences are evaluated only when enumerated.
            var domains = AppSettings.CertificateSection.DomainsToTrust.Select(d => d.BaseURL).AsEnumerable();
            var keys = AppSettings.CertificateSection.KeysToTrust.Select(k => k.PublicKeyHash).AsEnumerable();
            DIEngine.Container.RegisterType<ICertificateConfig, CertificateConfig>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(
                    domains,
                    keys,
                    AppSettings.CertificateSection.ValidationRequired));
            // Each Uri is built here, so Register fails at this point if any of the four settings
            // is not a valid absolute URI.
            DIEngine.Container.RegisterType<ClientContext, ClientContext>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(
                new Uri(configSetting.ApplicationUrl),
                        new Uri(configSetting.StreamingIsAliveUri),
                        new Uri(configSetting.StreamingCloudConnectUri),
                        new Uri(configSetting.StreamingCloudAuthorizeUri))
               );

            DIEngine.Container.RegisterType<PortfolioService, PortfolioService>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<NetPositionService, NetPositionService>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ReferenceDataService, ReferenceDataService>(new ContainerControlledLifetimeManager());

            // Repeats the streaming handler mappings made earlier. A later RegisterType for the
            // same type and name replaces the earlier mapping.
            DIEngine.Container.RegisterType<IStreamingHandler, ExcelStreamingHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IStreamingHandlerV2, ExcelStreamingHandlerV2>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<ApiClient, ApiClient>(new ContainerControlledLifetimeManager());

            // hyperlinks
            DIEngine.Container.RegisterType<IHyperlinkVisitor, DefaultHyperlinkVisitor>();
            // This named registration sits beside the unnamed default. Resolving IHyperlinkVisitor
            // without a name gives a new DefaultHyperlinkVisitor each time, while
            // "InstrumentVisitor" returns one shared instance.
            DIEngine.Container.RegisterType<IHyperlinkVisitor, HyperlinkInstrumentVisitor>("InstrumentVisitor", new ContainerControlledLifetimeManager());

            // Instrument search service
            DIEngine.Container.RegisterType<InstrumentSearchHandler>(new ContainerControlledLifetimeManager());

            DIEngine.Container.RegisterType<ISubscriptionDataHandler, ExcelSubscriptionHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<PriceDataFormatter, PriceDataFormatter>(new ContainerControlledLifetimeManager());

            // The logger is resolved once here and passed as a fixed constructor argument. Because
            // ILogger is transient, it is a separate logger instance.
            DIEngine.Container.RegisterType<PropertyCopier, PropertyCopier>(new ContainerControlledLifetimeManager(), new InjectionConstructor(DIEngine.Container.Resolve<ILogger>()));

            DIEngine.Container.RegisterType<MarketData, MarketData>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<WorksheetLinkHandler, WorksheetLinkHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<FormulaManager, FormulaManager>(new ContainerControlledLifetimeManager());

            //Account balances:
            DIEngine.Container.RegisterType<BalancesHandler, BalancesHandler>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<BalancesExcelWriter, BalancesExcelWriter>(new ContainerControlledLifetimeManager());

            //Json service
            DIEngine.Container.RegisterType<IJsonConverterService, JsonConverterService>(new ContainerControlledLifetimeManager());
            DIEngine.Container.RegisterType<IStrategyProvider, StrategyProvider>(new ContainerControlledLifetimeManager());

            //RenmebexTrader Excel Add-In About View
            DIEngine.Container.RegisterType<IAboutView, AboutView>();

            // Reuses the existing static SampleService instance when there is one, so a rebuilt
            // container and code holding Instance share the same object. Otherwise the container
            // constructs one and registers it as the instance.
            if (SampleService.SampleService.Instance == null)
            {
                DIEngine.Container.RegisterInstance(typeof(SampleService.SampleService), DIEngine.Container.Resolve<SampleService.SampleService>(), new ContainerControlledLifetimeManager());
            }
            else
            {
                DIEngine.Container.RegisterInstance(typeof(SampleService.SampleService), SampleService.SampleService.Instance, new ContainerControlledLifetimeManager());
            }

            // Logged only after every registration above has succeeded.
            ILogger log = DIEngine.Container.Resolve<ILogger>();
            log.Log(LogLevel.Info, "DI Registered.");
        }

        /// <summary>
        /// Returns without action when no container exists, so repeated calls after the first do
        /// nothing further.
        /// </summary>
        public static void Release()
        {
            // The lock serializes concurrent calls, so only one of them stops, disposes and nulls
            // the container.
            lock (_lockDispose)
            {
                if (Container == null) return;
                // The certificate service is stopped explicitly before disposal. Resolving it
                // constructs the singleton first if it was never resolved.
                Container.Resolve<ICertificateService>().Stop();
                ILogger log = DIEngine.Container.Resolve<ILogger>();
                log.Log(LogLevel.Info, "Releasing DI Container.");
                DIEngine.Container.Dispose();
                DIEngine.Container = null;
            }
        }

        /// <summary>
        /// Static lock object, initialized before any call to Release can use it.
        /// </summary>
        private static object _lockDispose = new object();
    }
}
