using Microsoft.AspNetCore.Mvc.Testing;

namespace BririVex.Tests;

public class HealthTests
{
    [Fact]
    public async Task Health_answers_anonymous_callers()
    {
        await using var factory = new WebApplicationFactory<Program>();
        var response = await factory.CreateClient().GetAsync("/api/health");
        Assert.True(response.IsSuccessStatusCode);
    }
}
