/*
 * Runs one user-administration walk through /api/users as the seeded admin, with bob added by the
 * fixture. Role changes accept only lower-case "admin". A rejected password leaves the old one
 * valid, and a reset makes the old one fail. Deleting your own account is refused, a second delete
 * returns 404, and adding users is refused with 403.
 */
using System.Net;
using System.Net.Http.Json;

namespace DbTools.Tests;

public class UsersAdminTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task List_ChangeRole_ResetPassword_RejectedPasswordKeepsTheOld_Delete_SelfDeleteAndAddAreRefused()
    {
        using var c = await fx.App.LoginAsync();
        var bobId = await fx.App.AddUserAsync("bob", "bob-pass-1");
        var list = await AppInstance.JsonAsync(await c.GetAsync("/api/users"));
        // The list returns admin first, so element 0 gives the admin's id.
        Assert.Equal(["admin", "bob"], list.EnumerateArray().Select(u => u.GetProperty("userName").GetString()));
        var adminId = list[0].GetProperty("id").GetString();

        // "Admin" is rejected while "admin" is accepted, so role values are case-sensitive.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/users/{bobId}", new { role = "Admin" })).StatusCode);
        var changed = await AppInstance.JsonAsync(await c.PutAsJsonAsync($"/api/users/{bobId}", new { role = "admin" }));
        Assert.Equal("admin", changed.GetProperty("role").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/users/{bobId}", new { password = "ab" })).StatusCode);
        (await fx.App.LoginAsync("bob", "bob-pass-1")).Dispose();
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/users/{bobId}", new { password = "new-pass-2" })).StatusCode);
        using var bob = await fx.App.LoginAsync("bob", "new-pass-2");
        Assert.Equal("admin", (await AppInstance.JsonAsync(await bob.GetAsync("/api/auth/me"))).GetProperty("role").GetString());
        using var anon = fx.App.Anonymous();
        // After the reset, the old password is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/auth/login", new { userName = "bob", password = "bob-pass-1" })).StatusCode);

        var self = await c.DeleteAsync($"/api/users/{adminId}");
        Assert.Equal(HttpStatusCode.BadRequest, self.StatusCode);
        Assert.Contains("own account", (await AppInstance.JsonAsync(self)).GetProperty("error").GetString());

        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/users/{bobId}")).StatusCode);
        // A second delete of the same id returns 404, and only admin remains.
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"/api/users/{bobId}")).StatusCode);
        Assert.Single((await AppInstance.JsonAsync(await c.GetAsync("/api/users"))).EnumerateArray());

        var add = await c.PostAsJsonAsync("/api/users", new { userName = "carol", password = "carol-pass", role = "user" });
        Assert.Equal(HttpStatusCode.Forbidden, add.StatusCode);
        Assert.Contains("disabled", (await AppInstance.JsonAsync(add)).GetProperty("error").GetString());
    }
}
