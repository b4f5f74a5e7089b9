/*
 * Wraps the portfolio REST endpoints for orders, positions, accounts, balances, users and clients.
 * Each call reads the base URI, access token and cookie container from a shared ClientContext.
 * InitializeAccounts must run first: it fills the context's account list, default account key,
 * client key and default currency, then sets PortfolioInitWaitHandle so that IsUserLoggedIn and
 * WaitForLogin report readiness. Many later helpers read those context values directly.
 * Subscription methods post or delete streaming subscriptions under a context id, and balance
 * subscriptions get reference ids built from the two prefix fields. Failures are handled per
 * method: some return the raw HttpResponseMessage whatever its status, some return null, and some
 * log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using OpenApiClientLib.Models.AccountBalance;
using OpenApiClientLib.Models.Orders;
using OpenApiClientLib.Utilities;

namespace OpenApiClientLib.ServiceProxy
{
    /// <summary>
    /// Keeps no request data of its own beyond the logger, the shared context and the one-shot init
    /// handle. Every request reads the URI, token and cookies from the context at call time, so
    /// changes to those context values apply to the next call.
    /// </summary>
    public class PortfolioService : ServiceBase
    {


        private readonly ILogger _logger;

        private readonly ClientContext _clientContext;
        /// <summary>
        /// Reference-id prefix for the balance subscription that has no account.
        /// GetRefIdPrefixForAccountId returns it for a blank account id, and
        /// CreateSelfBalanceSubscription uses it directly.
        /// </summary>
        public readonly string SelfBalanceRefIdPrefix = "self_balances";

        /// <summary>
        /// Base of the per-account balance prefix. GetRefIdPrefixForAccountId joins it with the
        /// account id, so account 12345 gives balances_12345.
        /// </summary>
        public readonly string BalanceRefIdPrefix = "balances";

        /// <summary>
        /// Starts unset and is set only at the end of a successful InitializeAccounts. Nothing
        /// shown here resets it, so once set, IsUserLoggedIn stays true for the life of this
        /// instance.
        /// </summary>
        public ManualResetEvent PortfolioInitWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Written by the background task in LogLoadedAssemblyInfo after the assembly list has been
        /// logged. Read on the next call to decide whether to log again.
        /// </summary>
        private bool isAssemblyLoadedInfoLogged;

        /// <summary>
        /// The helper goes to ServiceBase, which supplies the GetAsync, PostAsync and DeleteAsync
        /// calls used below. The context is kept by reference, so values InitializeAccounts writes
        /// into it are seen by every other holder of the same context.
        /// </summary>
        public PortfolioService(ILogger logger, ClientContext clientContext, IHttpHelper httpHelper) : base(httpHelper)
        {
            _logger = logger;
            _clientContext = clientContext;
        }

        /// <summary>
        /// Reads straight from the context, where InitializeAccounts stores the first account's
        /// client key.
        /// </summary>
        public string GetClientKey()
        {
            return _clientContext.ClientKey;

        }
        #region Orders

        /// <summary>
        /// A non-success status is returned to the caller as is, not thrown. Only exceptions from
        /// building the URI or sending the request are logged and rethrown.
        /// </summary>
        public async Task<HttpResponseMessage> GetOrders(string clientKey, string accountGroupKey, string accountKey)
        {
            try
            {
                var baseUri = _clientContext.BaseUri;
                var accessToken = _clientContext.AccessToken;
                // FieldGroups and Status are fixed. The three keys are URL-encoded into the query.
                var url = string.Format(CultureInfo.InvariantCulture, "port/v1/orders/me?ClientKey={0}&AccountGroupKey={1}&AccountKey={2}&FieldGroups={3}&Status={4}", WebUtility.UrlEncode(clientKey), WebUtility.UrlEncode(accountGroupKey), WebUtility.UrlEncode(accountKey), "DisplayAndFormat", "All");
                var fullUrl = new Uri(baseUri, url);
                _logger.Log(LogLevel.Trace, string.Format("Getting  orders infomation"));
                var response = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer);
                _logger.Log(LogLevel.Trace, response.IsSuccessStatusCode ? string.Format("Data received sucessfully for orders") : string.Format("Data could not be  received sucessfully for orders"));
                return response;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while reteriving  order data for me,exception:{0} ", ex.Message), ex);
                throw;
            }
        }

        /// <summary>
        /// Same flow as GetOrders, but the query carries only the FieldGroups parameter, with no
        /// client, group or account filter and no Status.
        /// </summary>
        public async Task<HttpResponseMessage> GetOrdersMe()
        {

            try
            {
                var baseUri = _clientContext.BaseUri;
                var accessToken = _clientContext.AccessToken;
                var url = string.Format(CultureInfo.InvariantCulture, "port/v1/orders/me?FieldGroups={0}", "DisplayAndFormat");

                var fullUrl = new Uri(baseUri, url);
                _logger.Log(LogLevel.Trace, string.Format("Getting  orders infomation me"));
                var response = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer);
                _logger.Log(LogLevel.Trace, response.IsSuccessStatusCode ? string.Format("Data received sucessfully for orders me") : string.Format("Data could not be  received sucessfully for orders me"));

                return response;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while reteriving  order data for me,exception:{0} ", ex.Message), ex);
                throw;
            }
        }
        /// <summary>
        /// The path puts clientKey before orderId, the reverse of the parameter order, giving
        /// port/v1/orders/{clientKey}/{orderId}. Error handling matches GetOrders.
        /// </summary>
        public async Task<HttpResponseMessage> GetOrder(string orderId, string clientKey)
        {

            try
            {
                var baseUri = _clientContext.BaseUri;
                var accessToken = _clientContext.AccessToken;
                var url = string.Format(CultureInfo.InvariantCulture, "port/v1/orders/{0}/{1}?FieldGroups={2}", clientKey, orderId, "DisplayAndFormat");

                var fullUrl = new Uri(baseUri, url);
                _logger.Log(LogLevel.Trace, string.Format("Getting  order infomation for id {0}", orderId));
                var response = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer);
                _logger.Log(LogLevel.Trace, response.IsSuccessStatusCode ? string.Format("Data received sucessfully for order id {0}", orderId) : string.Format("Data could not be  received sucessfully for order id {0}", orderId));

                return response;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while reteriving  order data for id {0},exception:{1} ", orderId, ex.Message), ex);
                throw;
            }
        }

        #endregion
        /// <summary>
        /// Must complete before the balance, position and account helpers that read Accounts,
        /// AccountKey or ClientKey from the context. Returns false, leaving the wait handle unset,
        /// when the accounts request fails or throws, since GetAccounts turns both into null.
        /// </summary>
        public async Task<bool> InitializeAccounts()
        {
            LogLoadedAssemblyInfo();

            // Started without awaiting so the clients request runs alongside the accounts request.
            // It is awaited only after the account fields have been written.
            var currencyTask = GetDefaultCurrency();
            dynamic accounts = await GetAccounts().ConfigureAwait(false);
            if (accounts == null)
            {
                return false;
            }

            _clientContext.Accounts = accounts.Data;
            // The first account in the response becomes the default account and supplies the
            // client key used by later requests.
            _clientContext.AccountKey = accounts.Data[0].AccountKey;
            _clientContext.ClientKey = accounts.Data[0].ClientKey;
            var currency = await currencyTask.ConfigureAwait(false);
            // GetDefaultCurrency returns null on a failed or throwing request, and the currency
            // then stays null.
            _clientContext.DefaultCurrency = currency?.DefaultCurrency;
            // Signals waiters only after the accounts, keys and currency have all been written to
            // the context, so a released waiter finds them in place.
            PortfolioInitWaitHandle.Set();
           
            _logger.Log(LogLevel.Trace, "Accounts initalized sucessfully.");
            return true;
        }

        /// <summary>
        /// Runs on the thread pool and is not awaited, so InitializeAccounts does not wait for it.
        /// An error on one assembly is logged and the loop moves on, and an error fetching the list
        /// is logged too; neither reaches the caller. The flag is set only when the task finishes.
        /// </summary>
        private void LogLoadedAssemblyInfo()
        {
            if (isAssemblyLoadedInfoLogged == false)
            {
                Task.Run(() =>
                {
                    try
                    {
                        var assembles = AppDomain.CurrentDomain.GetAssemblies();
                        foreach (var item in assembles)
                        {
                            try
                            {
                                _logger.Log(LogLevel.Info, "Loaded Assembly Name: " + item.FullName + ", Location: " + item.Location + " ");
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.Error, string.Format("Error for assembly {0} :{1}", item.FullName, ex));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, string.Format("An error occured while logging assembly info. {0}", ex));
                    }

                    isAssemblyLoadedInfoLogged = true;
                });
            }
        }

        /// <summary>
        /// Deletes under the context's current ContextId, so refId must be one created in that same
        /// context. There is no try block: exceptions reach the caller unlogged, and a failure
        /// status comes back inside the response.
        /// </summary>
        public async Task<HttpResponseMessage> RemoveOrderSubscription(string refId)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            var fullUrl = new Uri(baseUri, $"port/v1/orders/subscriptions/{_clientContext.ContextId}/{refId}");
            _logger.Log(LogLevel.Trace, $"Deleting order subscription ");
            var response = await DeleteAsync(fullUrl, accessToken, _clientContext.CookieContainer);
            return response;
        }
        /// <summary>
        /// Arguments carry the context's client key, two field groups and all order statuses.
        /// accountKey sits at the top level of the body rather than inside Arguments and is null
        /// when not given. The response is returned whatever its status; only exceptions are logged
        /// and rethrown.
        /// </summary>
        public async Task<HttpResponseMessage> CreateOrdersSubsciption(string referenceId, string accountKey = null)
        {
            try
            {

                var baseUri = _clientContext.BaseUri;
                var accessToken = _clientContext.AccessToken;
                var fullUrl = new Uri(baseUri, $"port/v1/orders/subscriptions");
                var arguments = new
                {
                    ClientKey = _clientContext.ClientKey,
                    FieldGroups = new string[2] { "DisplayAndFormat", "ExchangeInfo" },
                    Status = "All"
                };

                var body = new
                {
                    Arguments = arguments,
                    ContextId = _clientContext.ContextId,
                    ReferenceId = referenceId,
                    RefreshRate = 1000,
                    AccountKey = accountKey
                };
                _logger.Log(LogLevel.Debug, "Creating order subscription");
                var response = await PostAsync(fullUrl, accessToken, body, _clientContext.CookieContainer);
                return response;

            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Exception while creating order subscription " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Fills each snapshot row's AccountId by looking up its AccountKey in the context. Rows
        /// whose key is not found get an empty string from GetAccountIdFromKey.
        /// </summary>
        private void updateAccountIdInOpenOrderSubscriptionResponse(OpenOrderSubscriptionResponse data)
        {
            data.Snapshot.Data.ToList().ForEach(item => { item.AccountId = GetAccountIdFromKey(item.AccountKey); });
        }

        /// <summary>
        /// First throws InvalidOperationException when no account has the key; that is caught,
        /// logged and turned into an empty string. A null Accounts list raises
        /// ArgumentNullException, which is not caught here.
        /// </summary>
        public string GetAccountIdFromKey(string accountKey)
        {
            try
            {
                return _clientContext.Accounts.First(account => account.AccountKey == accountKey).AccountId;
            }
            catch (InvalidOperationException)
            {
                _logger.Log(LogLevel.Error, string.Format("Account id not found for account key {0}", accountKey));
            }
            return string.Empty;

        }

        /// <summary>
        /// Counterpart of GetAccountIdFromKey, but uses FirstOrDefault. A missing id therefore
        /// returns the text "Account not found for id ..." in place of a key.
        /// </summary>
        public string GetAccountKeyFromId(string accountId)
        {
            var account = _clientContext.Accounts.FirstOrDefault(acc => acc.AccountId == accountId);
            if (account != null)
            {
                return account.AccountKey;
            }

            return string.Format("Account not found for id {0}", accountId);
        }

        /// <summary>
        /// Returns the deserialized user on a success status. A failure status or any exception is
        /// logged and turned into null, so callers must check for null.
        /// </summary>
        public async Task<UserResponse> GetUser()
        {
            try
            {
                _logger.Log(LogLevel.Trace, "Getting Logged In User.");
                Uri baseUri = _clientContext.BaseUri;
                string accessToken = _clientContext.AccessToken;
                var fullUrl = new Uri(baseUri, "port/v1/users/me");

                var message = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                if (message.IsSuccessStatusCode)
                {
                    var content = await message.Content.ReadAsStringAsync().ConfigureAwait(false);

                    var response = JsonConvert.DeserializeObject<UserResponse>(content);
                    _logger.Log(LogLevel.Trace, string.Format("Logged In User data {0}", content));

                    return response;
                }
                _logger.Log(LogLevel.Error, string.Format("Exception while getting User information. {0}", message.ReasonPhrase));

                return null;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Exception while Getting Logged In User.." + ex.Message, ex);
                return null;

            }
        }

        /// <summary>
        /// Typed as dynamic but holds an AccountResponse, whose Data is read by InitializeAccounts
        /// and GetBalances. A failure status and an exception both give null after logging, which
        /// lets InitializeAccounts return false instead of throwing.
        /// </summary>
        public async Task<dynamic> GetAccounts()
        {
            try
            {
                _logger.Log(LogLevel.Trace, "Getting accounts.");
                Uri baseUri = _clientContext.BaseUri;
                string accessToken = _clientContext.AccessToken;
                var fullUrl = new Uri(baseUri, "port/v1/accounts/me");

                var message = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                if (message.IsSuccessStatusCode)
                {
                    var content = await message.Content.ReadAsStringAsync().ConfigureAwait(false);

                    var response = JsonConvert.DeserializeObject<AccountResponse>(content);
                    _logger.Log(LogLevel.Trace, string.Format("accounts data {0}", content));

                    return response;
                }
                _logger.Log(LogLevel.Error, string.Format("Exception while getting accounts information. {0}", message.ReasonPhrase));

                return null;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Exception while Getting accounts.." + ex.Message, ex);
                return null;

            }
        }

        /// <summary>
        /// Needs InitializeAccounts to have run: the default AccountKey must match an entry in
        /// Accounts, or First throws. A blank clientKey is replaced by the default account's client
        /// key, and sub-accounts are requested too. A failure status gives null; exceptions are not
        /// caught.
        /// </summary>
        public async Task<AccountData[]> GetAccounts(string clientKey)
        {
            string clientKeyForDefaultAccount = _clientContext.Accounts.First(acc => acc.AccountKey == _clientContext.AccountKey).ClientKey;
            clientKey = string.IsNullOrWhiteSpace(clientKey) ? clientKeyForDefaultAccount : clientKey;
            Uri url = new Uri(_clientContext.BaseUri, $"port/v1/accounts?ClientKey={WebUtility.UrlEncode(clientKey)}&IncludeSubAccounts=true");

            var message = await GetAsync(url, _clientContext.AccessToken, _clientContext.CookieContainer);
            if (!message.IsSuccessStatusCode)
            {
                _logger.Log(LogLevel.Error, $"Unable to fetch account data for client key {clientKey}");
                return null;
            }

            var response = await message.Content.ReadAsAsync<AccountResponse>();
            return response.Data.ToArray();
        }
        /// <summary>
        /// Parsed with the non-generic DeserializeObject, so the result is a JSON token tree read
        /// dynamically, and InitializeAccounts takes its DefaultCurrency member. A failure status
        /// or an exception yields null after logging.
        /// </summary>
        public async Task<dynamic> GetDefaultCurrency()
        {
            try
            {
                _logger.Log(LogLevel.Trace, "Getting Client.");
                var baseUri = _clientContext.BaseUri;
                var accessToken = _clientContext.AccessToken;
                var fullUrl = new Uri(baseUri, "port/v1/clients/me");

                var message = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                if (message.IsSuccessStatusCode)
                {
                    var content = await message.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.Log(LogLevel.Trace, $"client information received sucessfully..{content}");
                    return JsonConvert.DeserializeObject(content);
                }
                _logger.Log(LogLevel.Error, string.Format("Exception while getting accounts information. {0}", message.ReasonPhrase));

                return null;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Exception while Getting accounts.." + ex.Message, ex);
                return null;

            }
        }

        /// <summary>
        /// Returns null only when no context was supplied. Otherwise it returns the context's
        /// AccountKey, which InitializeAccounts sets to the first account's key.
        /// </summary>
        public string GetDefaultAccountKey()
        {
            if (_clientContext == null)
            {
                return null;
            }

            return _clientContext.AccountKey;
        }

        /// <summary>
        /// Mirror of RemoveOrderSubscription for the positions endpoint; the dynamic result holds
        /// the HttpResponseMessage from DeleteAsync.
        /// </summary>
        public async Task<dynamic> RemovePositionSubscription(string refId)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;

            var apiEndPoint = $"port/v1/positions/subscriptions/{_clientContext.ContextId}/{refId}";
            var fullUrl = new Uri(baseUri, apiEndPoint);

            _logger.Log(LogLevel.Trace, $"Deleting position subscription ");
            var response = await DeleteAsync(fullUrl, accessToken, _clientContext.CookieContainer);
            return response;
        }

        /// <summary>
        /// Each empty filter field falls back: ClientKey to the context's client key, and
        /// AccountGroupKey and AccountKey to null. For example, a filter with only AccountKey set
        /// subscribes under the context's client key, narrowed to that account. The response is
        /// returned whatever its status.
        /// </summary>
        public async Task<HttpResponseMessage> CreatePositionsSubscription(string referenceId, OmniBusFilter omniBusFilter)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;

            var apiEndpoint = "port/v1/positions/subscriptions";
            var fullUrl = new Uri(baseUri, apiEndpoint);

            var arguments = new
            {
                ClientKey = string.IsNullOrEmpty(omniBusFilter.ClientKey) ? _clientContext.ClientKey : omniBusFilter.ClientKey,
                AccountGroupKey = string.IsNullOrEmpty(omniBusFilter.AccountGroupKey) ? null : omniBusFilter.AccountGroupKey,
                AccountKey = string.IsNullOrEmpty(omniBusFilter.AccountKey) ? null : omniBusFilter.AccountKey,
                FieldGroups = new string[4] { "DisplayAndFormat", "ExchangeInfo", "PositionBase", "PositionView" }
            };

            var body = new
            {
                Arguments = arguments,
                ContextId = _clientContext.ContextId,
                ReferenceId = referenceId,
                RefreshRate = 1000,
            };
            _logger.Log(LogLevel.Debug, $"Creating positions subscription: {referenceId}");
            var response = await PostAsync(fullUrl, accessToken, body, _clientContext.CookieContainer);
            _logger.Log(LogLevel.Debug, $"Done creating positions subscription: {referenceId}");
            return response;

        }

        /// <summary>
        /// Synchronous: it blocks the calling thread on GetAsync through GetAwaiter().GetResult(),
        /// which surfaces the original exception rather than an AggregateException. The group and
        /// account keys are appended only when non-empty, so with just a client key the URL ends
        /// after FieldGroups.
        /// </summary>
        public HttpResponseMessage GetPositions(string clientKey, string accountGroupKey, string accountKey)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            var positionsString = String.Format("port/v1/positions?ClientKey={0}&FieldGroups={1}", WebUtility.UrlEncode(string.IsNullOrEmpty(clientKey) ? _clientContext.ClientKey : clientKey), "ExchangeInfo,PositionBase, PositionView, DisplayAndFormat");
            if (!string.IsNullOrEmpty(accountGroupKey))
            {
                positionsString += string.Format("&AccountGroupKey={0}", WebUtility.UrlEncode(accountGroupKey));
            }
            if (!string.IsNullOrEmpty(accountKey))
            {
                positionsString += string.Format("&AccountKey={0}", WebUtility.UrlEncode(accountKey));
            }
            var fullUrl = new Uri(baseUri, positionsString);
            _logger.Log(LogLevel.Debug, "Fetching Positions.");
            // Only cancellation is logged here before being rethrown; other exceptions pass
            // through unlogged, and a failure status is returned as a normal response.
            try
            {
                var response = GetAsync(fullUrl, accessToken, _clientContext.CookieContainer).GetAwaiter().GetResult();
                _logger.Log(LogLevel.Debug, string.Format("Position fetched successfully."));
                return response;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Log(LogLevel.Error, "GetPositions snapshot Task Cancelled or Timeout due to no exception from Server.");
                throw ex;
            }
        }

        /// <summary>
        /// Passes an empty id, which the overload below maps to port/v1/balances/me.
        /// </summary>
        public async Task<BalanceResponse> GetBalances()
        {
            return await GetBalances(string.Empty);
        }

        /// <summary>
        /// A blank accountId queries balances/me. Otherwise the id must match an AccountId in the
        /// context. The query then uses the matching account's key and the context's client key,
        /// and no match throws ArgumentException before any balance request is sent. A failure
        /// status gives null after logging.
        /// </summary>
        public async Task<BalanceResponse> GetBalances(string accountId)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            string apiEndpoint = "port/v1/balances/me";

            if (!string.IsNullOrWhiteSpace(accountId))
            {
                bool accountKeyFound = false;
                if(_clientContext.Accounts == null)
                {
                    // Loads the list only when the context has none, and stores it in the shared
                    // context for later callers.
                    _clientContext.Accounts = (await GetAccounts())?.Data;
                }
                foreach (var account in _clientContext.Accounts)
                {
                    if (account.AccountId == accountId)
                    {
                        apiEndpoint = $"port/v1/balances?ClientKey={WebUtility.UrlEncode(_clientContext.ClientKey)}&AccountKey={ WebUtility.UrlEncode(account.AccountKey) }";
                        accountKeyFound = true;
                        break;
                    }
                }
                if (!accountKeyFound)
                {
                    throw new ArgumentException(string.Format("Account key for {0} account not found", string.IsNullOrWhiteSpace(accountId) ? "default" : accountId));
                }
            }

            var fullUrl = new Uri(baseUri, apiEndpoint);
            var message = await GetAsync(fullUrl, accessToken, _clientContext.CookieContainer);
            if (message.IsSuccessStatusCode)
            {
                return await message.Content.ReadAsAsync<BalanceResponse>();
            }
            _logger.Log(LogLevel.Error, string.Format("Error while getting balance information : {0}", message.ReasonPhrase));
            return null;

        }

        /// <summary>
        /// Subscribes to balances for the context's client key with no account key, under a
        /// reference id built from SelfBalanceRefIdPrefix. On a failure status it returns null,
        /// logged only at Debug level; exceptions from the post are not caught.
        /// </summary>
        public async Task<BalanceSubscriptionResponse> CreateSelfBalanceSubscription()
        {
            string referenceId = ClientContext.GetNextReferenceId(SelfBalanceRefIdPrefix);
            BalanceSubscriptionRequest balanceSubscriptionRequest = new BalanceSubscriptionRequest
            {
                ContextId = _clientContext.ContextId,
                ReferenceId = referenceId,
                RefreshRate = 1000,
                Arguments = new BalanceRequest
                {
                    ClientKey = _clientContext.ClientKey,
                }
            };

            _logger.Log(LogLevel.Debug, string.Format("Creating balances subscription for default account with ref id: {0}", referenceId));
            Uri url = new Uri(_clientContext.BaseUri, "port/v1/balances/subscriptions");
            var message = await PostAsync(url, _clientContext.AccessToken, balanceSubscriptionRequest, _clientContext.CookieContainer);
            if (message.IsSuccessStatusCode)
            {
                _logger.Log(LogLevel.Debug, "Balances subscription created successfully for default account.");
                return await message.Content.ReadAsAsync<BalanceSubscriptionResponse>();
            }

            _logger.Log(LogLevel.Debug, "Unable to create self balances subscription for default account.");
            return null;
        }

        /// <summary>
        /// Maps the account id to its key through the context's Accounts, and an unknown id throws
        /// ArgumentException. The reference id is taken from ClientContext before that check, using
        /// the per-account prefix, for example balances_12345 for account 12345.
        /// </summary>
        public async Task<BalanceSubscriptionResponse> CreateBalanceSubscription(string accountId)
        {
            string referenceId = ClientContext.GetNextReferenceId(GetRefIdPrefixForAccountId(accountId));
            string accountKey = string.Empty;
            foreach (var account in _clientContext.Accounts)
            {
                if (account.AccountId == accountId)
                {
                    accountKey = account.AccountKey;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(accountKey))
            {
                throw new ArgumentException(string.Format("Invalid account id: {0}. Account key could not be found for this accound id.", accountId));
            }

            BalanceSubscriptionRequest balanceSubscriptionRequest = new BalanceSubscriptionRequest
            {
                ContextId = _clientContext.ContextId,
                ReferenceId = referenceId,
                RefreshRate = 1000,
                Arguments = new BalanceRequest
                {
                    ClientKey = _clientContext.ClientKey,
                    AccountKey = accountKey
                }
            };

            _logger.Log(LogLevel.Debug, string.Format("Creating balances subscription for {0}: {1}", accountId, referenceId));
            Uri url = new Uri(_clientContext.BaseUri, "port/v1/balances/subscriptions");
            var message = await PostAsync(url, _clientContext.AccessToken, balanceSubscriptionRequest, _clientContext.CookieContainer);
            if (message.IsSuccessStatusCode)
            {
                _logger.Log(LogLevel.Debug, string.Format("Balances subscription created successfully for account {0}.", accountId));
                return await message.Content.ReadAsAsync<BalanceSubscriptionResponse>();
            }

            _logger.Log(LogLevel.Debug, string.Format("Unable to create balances subscription for account {0}.", accountId));
            return null;
        }

        /// <summary>
        /// Deletes several balance subscriptions in one call: each reference id becomes a DELETE
        /// request wrapped as one part of a multipart/mixed body, posted to port/batch. It uses its
        /// own HttpClient sharing the context's cookie container rather than the base helpers. The
        /// bearer token goes on both the outer request and each inner part.
        /// </summary>
        public async Task<MultipartMemoryStreamProvider> DeleteBalanceSubscriptions(string contextId, IEnumerable<string> referenceIds)
        {
            var handler = new HttpClientHandler() { CookieContainer = _clientContext.CookieContainer };

            using (HttpClient client = new HttpClient(handler))
            {
                // The boundary takes a fresh GUID on each call, so it differs from one batch to
                // the next.
                MultipartContent multipartContent = new MultipartContent("mixed", "batch_" + Guid.NewGuid().ToString());
                var baseUri = _clientContext.BaseUri;
                foreach (string refId in referenceIds)
                {
                    // Uses the contextId argument, not the context's ContextId, so the caller
                    // chooses which context's subscriptions are removed.
                    var url = string.Format(CultureInfo.InvariantCulture, "port/v1/balances/subscriptions/{0}/{1}", contextId, refId);
                    var fullUrl = new Uri(_clientContext.BaseUri, url);
                    var httpMessageContent = new HttpMessageContent(new HttpRequestMessage(HttpMethod.Delete, fullUrl)
                    {
                        Headers =
                            {
                                 Authorization = new AuthenticationHeaderValue("Bearer", _clientContext.AccessToken)
                            }
                    });
                    multipartContent.Add(httpMessageContent);
                }

                var batchUrl = new Uri(baseUri, "port/batch");
                var request = new HttpRequestMessage(HttpMethod.Post, batchUrl)
                {
                    Content = multipartContent
                };

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _clientContext.AccessToken);
                var response = await client.SendAsync(request);
                // A failure status throws with that status, since ReadAsMultipartAsync expects a
                // multipart body back.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsMultipartAsync();
            }
        }

        /// <summary>
        /// A blank id gives self_balances, and id 12345 gives balances_12345.
        /// CreateBalanceSubscription passes the result to ClientContext.GetNextReferenceId.
        /// </summary>
        public string GetRefIdPrefixForAccountId(string accountId)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                return string.Format("{0}_{1}", BalanceRefIdPrefix, accountId);
            }

            return SelfBalanceRefIdPrefix;
        }

        /// <summary>
        /// A zero timeout checks the handle without blocking, so this is true only once
        /// InitializeAccounts has succeeded.
        /// </summary>
        public bool IsUserLoggedIn()
        {
            return WaitForLogin(0);
        }

        /// <summary>
        /// Blocks up to the given number of milliseconds for InitializeAccounts to succeed and
        /// returns false on timeout. Timeout.Infinite (-1) waits without limit.
        /// </summary>
        public bool WaitForLogin(int millisecondsTimeout)
        {
            return PortfolioInitWaitHandle.WaitOne(millisecondsTimeout);
        }
    }


}
