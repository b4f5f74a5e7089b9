/*
 * Each test builds its own TokenStorageService with TestLogger and shares no state, so these tests
 * stay outside the "AddIn" collection. Listeners are attached as lambdas that record which events
 * fire and in what order. Token(minutes) sets the expiry relative to now, so a negative argument
 * gives a token that has already expired.
 */
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Services;
using System;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// Token storage: what is kept and which events its listeners hear.
    /// </summary>
    public class TokenStorageTests
    {
        private static OpenApiOAuth2Token Token(double minutes) =>
            new OpenApiOAuth2Token { AccessToken = "a", RefreshToken = "r", ExpireDate = DateTime.UtcNow.AddMinutes(minutes) };

        [Fact]
        public void AValidTokenIsStoredAndAnnouncedThenDeleted()
        {
            var storage = new TokenStorageService(new TestLogger());
            string heard = "";
            storage.OnTokenAcquired += (s, e) => heard += "acquired;";
            storage.OnTokenRefresh += (s, e) => heard += "refresh;";
            storage.OnTokenDeleted += (s, e) => heard += "deleted;";

            Assert.True(storage.SetToken(Token(20)));
            Assert.True(storage.LoggedIn);
            var refreshed = Token(20);
            Assert.True(storage.RefreshToken(refreshed));
            Assert.Same(refreshed, storage.GetToken());
            storage.DeleteToken();

            Assert.False(storage.LoggedIn);
            // Each event fires exactly once, in the order of the calls that caused it.
            Assert.Equal("acquired;refresh;deleted;", heard);
        }

        [Fact]
        public void AnExpiredTokenIsRefusedAndClearsTheStoredOne()
        {
            var storage = new TokenStorageService(new TestLogger());
            storage.SetToken(Token(20));
            bool acquired = false, deleted = false;
            storage.OnTokenAcquired += (s, e) => acquired = true;
            storage.OnTokenDeleted += (s, e) => deleted = true;

            // Setting an expired token fails and deletes the stored one. That raises
            // OnTokenDeleted but not OnTokenAcquired.
            Assert.False(storage.SetToken(Token(-1)));
            Assert.False(storage.LoggedIn);
            Assert.False(acquired);
            Assert.True(deleted);
            // A null token is refused as well.
            Assert.False(storage.SetToken(null));
        }
    }
}
