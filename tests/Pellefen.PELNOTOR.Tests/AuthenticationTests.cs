/*
 * Runs the authentication service end to end inside a test host. The first test creates a user,
 * signs in, validates the access token, refreshes it once and logs out. A recording blacklist
 * replaces the real one, so the test can check which token ids are revoked at each step. The
 * second test checks that a wrong password, an unknown login and a token with a rewritten
 * signature are all refused. Each test builds its login from a new GUID, so every run signs in as
 * a user it created itself.
 */
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.API.Exceptions;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Models.Users;
using Pellefen.PELNOTOR.Server.Services.Authentication;
using Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.UserManagement;

namespace Pellefen.PELNOTOR.Tests;

public class AuthenticationTests
{
    /// <summary>
    /// Records the revoked token ids that the authentication service hands to the blacklist.
    /// </summary>
    private sealed class RevokedTokens : IAccessTokenBlacklistService
    {
        /// <summary>
        /// Entries are appended in call order, so Last() is the most recent revocation. After the
        /// first refresh the list must hold exactly one entry.
        /// </summary>
        public readonly List<(Guid Id, DateTime ValidTo)> Added = new();
        public void AddTokenInBlacklist(Guid tokenId, DateTime validTo) => Added.Add((tokenId, validTo));
    }

    [Fact]
    public async Task A_user_signs_in_refreshes_once_validates_and_logs_out()
    {
        var revoked = new RevokedTokens();
        // The recorder is registered as a singleton in place of the host's blacklist, so the
        // instance inspected below is the one the authentication service calls.
        using var host = TestHost.Create(s => s.AddSingleton<IAccessTokenBlacklistService>(revoked));
        using var scope = host.Services.CreateScope();
        var login = "auth-" + Guid.NewGuid().ToString("N")[..8];
        var user = await scope.Get<IUserManagementService>().CreateUser(login, "password1", "Signed In", UserRoles.Admin);
        var auth = scope.Get<IAuthenticationService>();

        var (userName, tokens) = await auth.AuthenticateUser(login, "password1");
        Assert.Equal("Signed In", userName);
        var first = await auth.ValidateToken(tokens.AccessToken);
        Assert.True(first.Result);
        Assert.Equal(user.Id, first.UserId);
        Assert.True(first.Principal.IsInRole("Admin"));

        // Refreshing must blacklist the old access token's id together with its expiry. Reusing
        // the same token pair afterwards must throw, so a refresh token works only once.
        var refreshed = await auth.RefreshAuthenticationToken(tokens);
        Assert.Equal((first.TokenId, first.ValidTo), Assert.Single(revoked.Added));
        await Assert.ThrowsAsync<ArgumentException>(() => auth.RefreshAuthenticationToken(tokens));

        var second = await auth.ValidateToken(refreshed.AccessToken);
        Assert.NotEqual(first.TokenId, second.TokenId);

        // Logout is given the header form with the "Bearer " prefix, while ValidateToken takes the
        // bare token. Logout must delete every refresh token of the user and blacklist the current
        // access token's id.
        await auth.LogoutUser("Bearer " + refreshed.AccessToken);
        Assert.Empty(await scope.Get<IRefreshTokensRepository>().GetByUserId(user.Id!.Value));
        Assert.Equal(second.TokenId, revoked.Added.Last().Id);
        await Assert.ThrowsAsync<ArgumentException>(() => auth.RefreshAuthenticationToken(refreshed));
    }

    [Fact]
    public async Task Wrong_passwords_and_forged_tokens_are_refused()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var login = "auth-" + Guid.NewGuid().ToString("N")[..8];
        await scope.Get<IUserManagementService>().CreateUser(login, "password1", "Name", UserRoles.ReadOnly);
        var auth = scope.Get<IAuthenticationService>();

        await Assert.ThrowsAsync<ArgumentException>(() => auth.AuthenticateUser(login, "password2"));
        await Assert.ThrowsAsync<ArgumentException>(() => auth.AuthenticateUser("nobody-" + login, "password1"));

        var (_, tokens) = await auth.AuthenticateUser(login, "password1");
        // The access token has three dot-separated parts. Only the third is replaced, by 'A's of
        // the same length, so the header and payload stay valid and only the signature check can
        // reject the token.
        var parts = tokens.AccessToken.Split('.');
        var forged = parts[0] + "." + parts[1] + "." + new string('A', parts[2].Length);
        await Assert.ThrowsAsync<ArgumentException>(() => auth.ValidateToken(forged));
        // The test pins a different exception type for logout than for validation:
        // DataBaseException here, ArgumentException above.
        await Assert.ThrowsAsync<DataBaseException>(() => auth.LogoutUser(forged));
    }
}
