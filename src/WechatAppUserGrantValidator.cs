/*
 * Registers an IdentityServer extension grant that signs a user in by the id of a stored WeChat
 * app-user record. The module hands the validator to the IdentityServer builder during
 * pre-configuration. ValidateAsync checks the grant type, parses the id as a Guid, loads the
 * record, requires a bound user id and an existing identity user, and stops with invalid_grant at
 * the first failed check. On success SetSuccessResultAsync builds the claims and token result and
 * writes a security log entry; then the user's security stamp is renewed.
 */
using Microsoft.AspNetCore.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using IxvoLio.Abp.Identity;
using IxvoLio.Abp.Wechat;

namespace IxvoLio.Abp.IdentityServer.WechatAppUser;

[DependsOn(typeof(WechatDomainModule), typeof(IdentityServerDomainModule))]
public class AbpIdentityServerWechatAppUserModule:AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // Queues the registration as an action on the IdentityServer builder, so token requests
        // whose grant_type matches GrantType are routed to this validator.
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddExtensionGrantValidator<WechatAppUserGrantValidator>();
        });
    }
}

public class WechatAppUserGrantValidator : IExtensionGrantValidator
{
    private readonly UserManager<IdentityUser> _userManager;
    private readonly IGuidGenerator _guidGenerator;
    public IdentitySecurityLogManager IdentitySecurityLogManager { get; }
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IWeChatAppUserRepository _weChatAppUserRepository;
    private readonly ILogger<WechatAppUserGrantValidator> _logger;

    public WechatAppUserGrantValidator(
        UserManager<IdentityUser> userManager,
        IGuidGenerator guidGenerator,
        IdentitySecurityLogManager identitySecurityLogManager,
        IDistributedEventBus distributedEventBus,
        IWeChatAppUserRepository weChatAppUserRepository,
        ILogger<WechatAppUserGrantValidator> logger)
    {
        IdentitySecurityLogManager = identitySecurityLogManager;
        _userManager = userManager;
        _guidGenerator = guidGenerator;
        _distributedEventBus = distributedEventBus;
        _weChatAppUserRepository = weChatAppUserRepository;
        _logger = logger;
    }

    public async Task ValidateAsync(ExtensionGrantValidationContext context)
    {
        var requestParameters = context.Request.Raw;
        var grantType = requestParameters.Get("grant_type");
        // The comparison is ordinal and case-sensitive, so "Wechat-User" is rejected just like a
        // missing grant_type.
        if (grantType == null || !grantType.Equals(GrantType))
        {
            _logger.LogInformation("Invalid grant type: not allowed");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                "Invalid grant type: not allowed");
            return;
        }

        // This is the key of the WeChat app-user record, not of the identity user; the identity
        // user is reached through the record's UserId.
        var id = requestParameters.Get("id");
        if (id.IsNullOrWhiteSpace())
        {
            _logger.LogInformation(" id not found");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                "Invalid grant type: id not found");
            return;
        }

        // A non-blank value that is not a Guid, such as "abc", fails here rather than at the
        // repository lookup.
        if (!Guid.TryParse(id, out var guid))
        {
            _logger.LogInformation(" id 格式错误");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                "id 格式错误");
            return;
        }

        var entity = await _weChatAppUserRepository.FindAsync(guid).ConfigureAwait(false);
        if (entity == null)
        {
            _logger.LogInformation($"[{guid}]获取微信用户信息失败");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                $"[{guid}]获取微信用户信息失败");
            return;
        }

        // The record can exist without being bound to an account; such a record cannot sign in.
        if (!entity.UserId.HasValue)
        {
            _logger.LogInformation($"[{guid}]未绑定用户信息");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                $"[{guid}]未绑定用户信息");
            return;
        }

        // UserManager looks users up by string id, so the bound Guid is converted with ToString.
        var user = await _userManager.FindByIdAsync(entity.UserId.Value.ToString()).ConfigureAwait(false);
        if (user == null)
        {
            _logger.LogInformation($"[{guid}]获取用户信息失败，userid={entity.UserId.Value}");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                $"[{guid}]获取用户信息失败，userid={entity.UserId.Value}");
            return;
        }

        // The success result is set before the stamp update; if that update fails, CheckErrors
        // throws even though context.Result already holds a success.
        await SetSuccessResultAsync(context, user, entity.AppId, entity.OpenId, entity.UnionId).ConfigureAwait(false);
        (await _userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).CheckErrors();
    }

    protected virtual async Task SetSuccessResultAsync(ExtensionGrantValidationContext context, IdentityUser user,
        string appId, string openId, string unionId)
    {
        // The subject claim of the token is the user's id as returned by UserManager.
        var sub = await _userManager.GetUserIdAsync(user).ConfigureAwait(false);

        _logger.LogInformation("Credentials validated for username: {username}", context.Request);

        // AppId and OpenId are always added; UnionId is added only when it is non-blank.
        var additionalClaims = new List<Claim>
        {
            new("AppId", appId),
            new("OpenId", openId),
        };
        if (!unionId.IsNullOrWhiteSpace())
        {
            additionalClaims.Add(new("UnionId", unionId));
        }

        // Runs before the result is built, so any claims added by an override end up in the token.
        await AddCustomClaimsAsync(additionalClaims, user).ConfigureAwait(false);

        // The token records one-time password as its authentication method and "local" as its
        // identity provider.
        context.Result = new GrantValidationResult(
            sub,
            OidcConstants.AuthenticationMethods.OneTimePassword,
            additionalClaims.ToArray(),
            "local");

        await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
        {
            Identity = IdentitySecurityLogIdentityConsts.WechatAppUser,
            Action = IdentitySecurityLogActionConsts.LoginSucceeded,
            UserName = user.UserName,
            ClientId = await FindClientIdAsync(context).ConfigureAwait(false)
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The null-conditionals make this return null when the request or client is missing, so the
    /// log entry then has no client id.
    /// </summary>
    protected virtual Task<string> FindClientIdAsync(ExtensionGrantValidationContext context)
    {
        return Task.FromResult(context.Request?.Client?.ClientId);
    }

    protected virtual Task AddCustomClaimsAsync(List<Claim> customClaims, IdentityUser user)
    {
        // Host users, whose TenantId is null, get no tenant claim.
        if (user.TenantId != null)
        {
            customClaims.Add(new Claim(Volo.Abp.Security.Claims.AbpClaimTypes.TenantId, user.TenantId?.ToString()));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clients must send exactly this value as grant_type; ValidateAsync also checks it again.
    /// </summary>
    public string GrantType => "wechat-user";
}
