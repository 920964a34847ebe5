/*
 * The request context of a signed-in API call: company, branch and user come from the bearer
 * token's "cid", "bid" and "sub" claims. Outside a request, or before sign-in, all three are null.
 */
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Security;

public sealed class HttpRequestContext : IRequestContext
{
    private readonly IHttpContextAccessor _http;

    public HttpRequestContext(IHttpContextAccessor http) => _http = http;

    public Guid? CompanyId => Claim("cid");
    public Guid? BranchId => Claim("bid");
    public Guid? UserId => Claim("sub");

    private Guid? Claim(string type)
        => Guid.TryParse(_http.HttpContext?.User.FindFirst(type)?.Value, out var id) ? id : null;
}
