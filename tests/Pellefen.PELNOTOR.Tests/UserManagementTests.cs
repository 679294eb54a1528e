/*
 * Runs the user management service against the migrated test database, each test building its own
 * host and scope through TestHost.Create. The first test takes one user through creation, listing,
 * update, password change and deletion; the second checks which inputs are refused and by which
 * exception. Random logins keep the tests from clashing over users already in the shared database.
 */
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.API.Exceptions;
using Pellefen.PELNOTOR.Server.Common.Exceptions;
using Pellefen.PELNOTOR.Server.Models.Users;
using Pellefen.PELNOTOR.Server.Services.Authentication;
using Pellefen.PELNOTOR.Server.Services.UserManagement;

namespace Pellefen.PELNOTOR.Tests;

public class UserManagementTests
{
    /// <summary>
    /// Gives "user-" followed by the first eight hex digits of a new GUID.
    /// </summary>
    private static string NewLogin() => "user-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task A_user_is_created_listed_updated_given_a_new_password_and_deleted()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var users = scope.Get<IUserManagementService>();
        // Other rows may already be in the database, so later count checks are made against this
        // value and not against fixed numbers.
        var before = await users.GetUsersCount();
        var login = NewLogin();

        var created = await users.CreateUser(login, "password1", "User One", UserRoles.Editor);
        var id = created.Id!.Value;

        Assert.Equal(before + 1, await users.GetUsersCount());
        var listed = Assert.Single(await users.GetUsers(1000, 0), u => u.Login == login);
        Assert.Null(listed.Password);
        // With the user's id as third argument, that user must be left out of the list.
        Assert.DoesNotContain(await users.GetUsers(1000, 0, id), u => u.Id == id);

        // The role goes in as an int but is read back and compared as UserRoles.
        await users.UpdateUser(id, "Renamed", (int)UserRoles.Admin);
        var got = await users.GetUserById(id);
        Assert.Equal(("Renamed", UserRoles.Admin), (got!.UserName, got.GroupId));
        Assert.Null(got.Password);

        await users.ChangePassword(id, "password1", "password2");
        // Signing in with the new password shows that it was stored, and the returned name shows
        // the rename.
        var (userName, _) = await scope.Get<IAuthenticationService>().AuthenticateUser(login, "password2");
        Assert.Equal("Renamed", userName);

        await users.DeleteUser(id);
        Assert.Null(await users.GetUserById(id));
        Assert.Equal(before, await users.GetUsersCount());
    }

    [Fact]
    public async Task Invalid_users_and_wrong_old_passwords_are_refused()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var users = scope.Get<IUserManagementService>();

        var empty = await Assert.ThrowsAsync<CustomValidationException>(() => users.CreateUser("", "password1", "", UserRoles.ReadOnly));
        // Both the empty login and the empty name are reported, in that order.
        Assert.Equal(new[] { "login", "userName" }, empty.ErrorMessages.Select(e => e.PropertyName));

        var shortPassword = await Assert.ThrowsAsync<CustomValidationException>(() => users.CreateUser(NewLogin(), "short", "Name", UserRoles.ReadOnly));
        Assert.Equal("password", Assert.Single(shortPassword.ErrorMessages).PropertyName);

        var login = NewLogin();
        var created = await users.CreateUser(login, "password1", "Name", UserRoles.ReadOnly);
        var existing = await Assert.ThrowsAsync<CustomValidationException>(() => users.CreateUser(login, "password1", "Other", UserRoles.ReadOnly));
        // A duplicate login is reported under "Login", with a capital letter, unlike field
        // validation.
        Assert.Equal("Login", Assert.Single(existing.ErrorMessages).PropertyName);

        // A wrong old password raises ArgumentException and not a validation error.
        await Assert.ThrowsAsync<ArgumentException>(() => users.ChangePassword(created.Id!.Value, "wrong-old", "password2"));
        var shortNew = await Assert.ThrowsAsync<CustomValidationException>(() => users.ChangePassword(created.Id!.Value, "password1", "short"));
        Assert.Equal("password", Assert.Single(shortNew.ErrorMessages).PropertyName);
        await Assert.ThrowsAsync<ArgumentException>(() => users.UpdateUser(created.Id!.Value, " ", 0));
        await Assert.ThrowsAsync<DataBaseException>(() => users.DeleteUser(Guid.NewGuid()));

        // Removes the user this test created.
        await users.DeleteUser(created.Id!.Value);
    }
}
