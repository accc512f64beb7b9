/*
 * Posts token requests with the wechat-user grant and client "app" to the example host, run in
 * memory by WebApplicationFactory<Program>, and checks them against the seeded rows. One test
 * decodes a successful access token and checks its subject, WeChat claims and tenant id, and that
 * alice's security stamp changed. A theory checks that each refused id yields invalid_grant with
 * an expected description fragment. The fixture shares one host across the class, so every test
 * sees the same store.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.WechatAppUser.Tests;

public class WechatAppUserGrantValidatorTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public WechatAppUserGrantValidatorTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The body is parsed as JSON whatever the status code. This lets success and error responses
    /// be read the same way.
    /// </summary>
    private async Task<JsonElement> RequestTokenAsync(string id)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "wechat-user", ["client_id"] = "app", ["client_secret"] = "secret", ["id"] = id
        };
        var response = await _factory.CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(form));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Uses a new scope on each call so a fresh context reads the stored row, not an entity tracked
    /// by an earlier call.
    /// </summary>
    private async Task<IdentityUser> FindAliceAsync()
    {
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().FindByNameAsync("alice");
    }

    [Fact]
    public async Task Bound_user_gets_token_for_its_user()
    {
        // The stamp is read before the request so that a change made while issuing the token can
        // be detected afterwards.
        var stamp = (await FindAliceAsync()).SecurityStamp;
        var token = await RequestTokenAsync("00000000-0000-0000-0000-000000000001");

        var claims = new JwtSecurityTokenHandler().ReadJwtToken(token.GetProperty("access_token").GetString()).Claims
            .ToDictionary(c => c.Type, c => c.Value);
        var alice = await FindAliceAsync();
        Assert.Equal(alice.Id.ToString(), claims["sub"]);
        Assert.Equal(("wx", "open-1", "union-1"), (claims["AppId"], claims["OpenId"], claims["UnionId"]));
        // Compared with the stored value because the seeded tenant id changes on every host start.
        Assert.Equal(alice.TenantId.ToString(), claims["tenantid"]);
        Assert.NotEqual(stamp, alice.SecurityStamp);
    }

    /// <summary>
    /// Cases in order: an empty id, a non-Guid id, a Guid with no row, row 2 with no UserId, and
    /// row 3 whose UserId matches no user.
    /// </summary>
    [Theory]
    [InlineData("", "id not found")]
    [InlineData("abc", "id 格式错误")]
    [InlineData("00000000-0000-0000-0000-000000000009", "获取微信用户信息失败")]
    [InlineData("00000000-0000-0000-0000-000000000002", "未绑定用户信息")]
    [InlineData("00000000-0000-0000-0000-000000000003", "获取用户信息失败，userid=")]
    public async Task Other_requests_are_refused(string id, string message)
    {
        var error = await RequestTokenAsync(id);

        Assert.Equal("invalid_grant", error.GetProperty("error").GetString());
        // Contains rather than Equal, because the last case's description has the user id appended
        // after the expected text.
        Assert.Contains(message, error.GetProperty("error_description").GetString());
    }
}
