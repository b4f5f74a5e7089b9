using System.Collections.Generic;

#nullable enable

namespace OpenApiClientLib.Models
{
    /// <summary>
    /// API response info containing the signed in user's client accounts
    /// </summary>
    public class AccountResponse
    {
        /// <summary>
        /// <para>Gets or sets the data. <span>The data.</span></para>
        /// </summary>
        public IEnumerable<AccountData>? Data { get; set; }
    }

    /// <summary>
    /// Account info
    /// </summary>
    public class AccountData
    {
        /// <summary>
        /// Gets or sets the account key.  <span>Sample value: "j3q7udVKPEmNLfxRf31GExA=="</span>
        /// </summary>
        public string? AccountKey { get; set; }

        /// <summary>
        /// Gets or sets the Account id.  <span>Sample value: "100123"</span>
        /// </summary>
        public string? AccountId { get; set; }

        /// <summary>
        /// Gets or sets the Account Group key.  <span>Sample value: "j3q7udVKPEmNLfxRf31GExg=="</span>
        /// </summary>
        public string? AccountGroupKey { get; set; }

        /// <summary>
        ///  <para>Gets or sets the Account group name. <span>The Account group name.</span></para>
        /// </summary>
        public string? AccountGroupName { get; set; }

        /// <summary>
        /// Gets or sets the Client key. <span>Sample value: "j3q7udVKPEmNLfxRf31Gw"</span>
        /// </summary>
        public string? ClientKey { get; set; }

        /// <summary>
        ///  <para>Gets or sets the Client id. <span>Sample value: "100456"</span></para>
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        ///  <para>Gets or sets the currency of the account.</para>
        /// </summary>
        public string? Currency { get; set; }

        /// <summary>
        /// Gets or sets the amount of decimals, this account is using.    <span>Sample value: 2.</span>
        /// </summary>
        public int CurrencyDecimals { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the account is shareable. <span>Sample value: true.</span>
        /// </summary>
        public bool IsShareable { get; set; }

        /// <summary>
        /// Gets or sets Sharable property. <span>The account sharing information.</span>
        /// </summary>
        public IEnumerable<string>? Sharing { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the account is active. <span>Sample value: false.</span>
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the account is allowed for direct market access. <span>Sample value: true.</span>
        /// </summary>
        public bool DirectMarketAccess { get; set; }

        /// <summary>
        /// Gets or sets the legal asset types for the account. <span>Sample value: ["FxSpot"].</span>
        /// </summary>
        public IEnumerable<string>? LegalAssetTypes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this account supports margin trading.  <span>Sample value: false.</span>
        /// </summary>
        public bool IsMarginTradingAllowed { get; set; }

        /// <summary>
        /// <para>Gets or sets a value indicating whether the account is using individual margin calculation. individual margin calculation will demand the client to meet the requirement forthe margin without connecting
        /// the margining to instruments which is the reason for open positions.</para>
        /// <para>Sample value: false</para>
        /// </summary>
        public bool IndividualMargining { get; set; }

        /// <summary>
        ///  <para>Gets or sets a value indicating whether this is a trial account</para>
        /// </summary>
        public bool IsTrialAccount { get; set; }

        /// <summary>
        /// Gets or sets the account type.    <span>Sample value: ["Normal"].</span>
        /// </summary>
        public string? AccountType { get; set; }
    }
}
