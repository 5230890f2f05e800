/*
 * Stand-in for the CMS sign-in, not a real identity service. A request names its user in the
 * X-Olm-User header or the olm-user cookie (set by GET /signin?user=NAME); users and their roles
 * come from the SignIn:Users settings, and an unknown name stays anonymous.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace CmsHost;

public sealed class StandInSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string Scheme = "StandIn";
    private readonly IConfiguration _configuration;

    public StandInSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : base(options, logger, encoder) => _configuration = configuration;

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var user = Request.Headers["X-Olm-User"].FirstOrDefault() ?? Request.Cookies["olm-user"];
        if (string.IsNullOrWhiteSpace(user))
            return Task.FromResult(AuthenticateResult.NoResult());
        var roles = _configuration.GetSection($"SignIn:Users:{user}").Get<string[]>();
        if (roles is null)
            return Task.FromResult(AuthenticateResult.Fail($"Unknown user '{user}'."));

        var claims = roles.Select(r => new Claim(ClaimTypes.Role, r)).Prepend(new Claim(ClaimTypes.Name, user));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme)));
    }
}
