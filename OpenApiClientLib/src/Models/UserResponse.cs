using System;

#nullable enable

namespace OpenApiClientLib.Models
{
    /// <summary>
    /// Model for the UserResponse received from the /api/client/v1/users/me
    /// </summary>
    public class UserResponse
    {
        /// <summary>
        /// <para>Gets or sets the client key. <span>Sample value: "j3q7udVKPEmNLfxRf31Gw=="</span></para>
        /// </summary>
        public string? ClientKey { get; set; }

        /// <summary>
        /// <para>Gets or sets the user id.<span>Sample value: "100123"</span></para>
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// <para>Gets or sets the culture, or the users chosen culture and language combination. <span>Sample value: "en-GB".</span></para>
        /// </summary>
        public string? Culture { get; set; }

        /// <summary>
        /// <para>Gets or sets the language, denoting the users chosen language.</para>
        /// </summary>
        public string? Language { get; set; }

        /// <summary>
        /// <para>Gets or sets the last login status.</para>
        /// </summary>
        public string? LastLoginStatus { get; set; }

        /// <summary>
        /// <para>Gets or sets the timestamp of the last login.</para>
        /// <para>Sample value: "2017-09-22T11:11:00.0000000Z" </para>
        /// </summary>
        public DateTime LastLoginTime { get; set; }

        /// <summary>
        /// <para>Gets or sets the name.</para>
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// <para>Gets or sets the time zone identifier.</para>
        /// </summary>
        public int TimeZoneId { get; set; }

        /// <summary>
        /// <para>Gets or sets the user key.</para>
        /// <para>Sample value: "j3q7udVKPEmNLfxRf31Gw=="</para>
        /// </summary>
        public string? UserKey { get; set; }
    }
}
