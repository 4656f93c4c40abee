/*
 * Checks sign-in, token storage and refresh, the user endpoints, clearing local data and
 * folder-name validation through the shared AppFixture. All tests in the "app" collection share
 * one fixture, so they share one app and one stub server and xUnit runs them one at a time. Each
 * test signs in through SignInAsync, reads stored rows from Db, and changes the server side
 * through Store and Refuse.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Services;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALDALIA.BEM.FileTransfer.Tests;

[Collection("app")]
public class SignInTests
{
    private readonly AppFixture _app;

    public SignInTests(AppFixture app)
    {
        _app = app;
        // xUnit creates a new test class instance for each test, so Reset runs before every test.
        _app.Reset();
    }

    [Fact]
    public async Task BeforeSignInAndProject_ActionsAnswerAsConfigured()
    {
        var client = _app.Client();
        var login = await client.GetFromJsonAsync<AppFixture.LoginUrl>("/actions/login/loginurl");
        Assert.StartsWith(_app.ServerUrl + "/connect/authorize?client_id=", login!.Url);
        // With no sign-in and no project, settings and project folders answer 404, and userinfo
        // answers 401.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/actions/uiactions/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/actions/folders/projectfolders")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/actions/cde/userinfo")).StatusCode);
    }

    [Fact]
    public async Task SignIn_StoresTokens_AndARefusedCodeTakesTheErrorPath()
    {
        var response = await _app.SignInAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The callback answers with a page that redirects to the root (url=/).
        Assert.Contains("url=/", await response.Content.ReadAsStringAsync());
        // Exactly one ClientSecret row must exist, and its access token must be one the stub store
        // issued.
        var secret = _app.Db.Read<ClientSecret>().ToList().Single();
        Assert.Contains(secret.AccessToken!, _app.Store.AccessTokens.Keys);
        // Expiry is about one hour ahead; the range from 59 to 61 minutes allows for the time the
        // test takes.
        Assert.InRange(secret.Expires, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));

        // A code the server refuses makes the callback answer 500.
        var refused = await _app.Client().GetAsync("/actions/login/callback?code=wrong&scope=openid&state=s1");
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
    }

    [Fact]
    public async Task TokenExpiringWithinAMinute_IsRefreshedAndTheNewPairStored_AFailedRefreshKeepsTheOld()
    {
        await _app.SignInAsync();
        var old = _app.Db.Read<ClientSecret>().ToList().Single();
        // An expiry 30 s ahead makes the next call refresh the token.
        old.Expires = DateTime.Now.AddSeconds(30);
        _app.Db.Save(old);
        // While Refuse returns true for a request, the stub refuses it. Only the token endpoint is
        // refused here, so the refresh fails and the stored refresh token stays.
        _app.Refuse = r => Task.FromResult(r.Path == "/connect/token");
        await _app.Client().GetAsync("/actions/cde/userprojects");
        Assert.Equal(old.RefreshToken, _app.Db.Read<ClientSecret>().ToList().Single().RefreshToken);
        // Cleared so the next refresh reaches the server and succeeds.
        _app.Refuse = null;

        var response = await _app.Client().GetAsync("/actions/cde/userprojects");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var renewed = _app.Db.Read<ClientSecret>().ToList().Single();
        Assert.NotEqual(old.RefreshToken, renewed.RefreshToken);
        // The refresh token is rotated: the new one is known to the store and the old one is gone
        // from it.
        Assert.Contains(renewed.RefreshToken!, _app.Store.RefreshTokens);
        Assert.DoesNotContain(old.RefreshToken!, _app.Store.RefreshTokens);
        Assert.True(renewed.Expires > DateTime.Now.AddMinutes(59));
    }

    [Fact]
    public async Task UserInfo_SignedInTheLicenceRefusalAnswers401()
    {
        await _app.SignInAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.Client().GetAsync("/actions/cde/userinfo")).StatusCode);
    }

    [Fact]
    public async Task UserProjects_ListsTheServersProjects_And400WithAnEmptyListWhenTheServerFails()
    {
        await _app.SignInAsync();

        var projects = await _app.Client().GetFromJsonAsync<List<ProjectModel>>("/actions/cde/userprojects");
        Assert.Equal(new[] { "1001", "1002" }, projects!.Select(p => p.Id));
        Assert.Equal("P-001", projects[0].Identifier);

        // Clearing the store's access tokens under its lock, which is shared with the stub
        // server's request threads, makes the stored token unknown. The action then answers 400
        // with an empty JSON array.
        lock (_app.Store) _app.Store.AccessTokens.Clear();
        var failed = await _app.Client().GetAsync("/actions/cde/userprojects");
        Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        Assert.Equal("[]", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ClearLocalData_EmptiesTheDatabase()
    {
        // Leaves a signed-in secret and stored folders in place, so clearlocaldata has data to
        // remove.
        await _app.CreateProjectAsync();

        Assert.Equal(HttpStatusCode.OK, (await _app.Client().GetAsync("/actions/uiactions/clearlocaldata")).StatusCode);

        Assert.Null(_app.Factory.Services.GetRequiredService<IAuthenticationService>().FindSecret());
        Assert.Empty(_app.Db.Read<LocalFolder>().ToList());
        Assert.Equal(HttpStatusCode.NotFound, (await _app.Client().GetAsync("/actions/uiactions/settings")).StatusCode);
    }

    [Fact]
    public void FolderName_WithScriptOrEventHandlerFailsValidation()
    {
        // validateAllProperties set to true makes every attribute on each property run, not just
        // Required.
        bool Valid(string name)
        {
            var model = new FolderCreateModel { ParentFolderId = "11", ProjectId = "1001", NewFolderName = name };
            return Validator.TryValidateObject(model, new ValidationContext(model), null, true);
        }

        Assert.True(Valid("Julkisivut 2026"));
        // A script tag and an onerror handler pattern must both fail, while an ordinary name with
        // a space and digits passes.
        Assert.False(Valid("<script>alert(1)</script>"));
        Assert.False(Valid("kuva onerror=alert(1)"));
    }

    [Fact]
    public async Task RootAnswersThePage_AndAuthCallbackHandsItsQueryOn()
    {
        var client = _app.Client();
        // The root page refers to the notifications hub path.
        Assert.Contains("/actions/hubs/notifications", await client.GetStringAsync("/"));

        var page = await client.GetStringAsync("/AuthCallback?code=c1&scope=openid&state=s1");
        // The query is passed on unchanged; the ampersands appear HTML-encoded as &amp; in the
        // page.
        Assert.Contains("url=/actions/login/callback?code=c1&amp;scope=openid&amp;state=s1", page);
    }
}
