using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Stubs.ApiServer;

namespace Gartevan.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task ErrorReplyBecomesApiException()
    {
        await using var server = await ApiServerHost.StartAsync();
        using var client = new ApiClient(server.BaseAddress, new DeviceIdentity(new MemorySecureStore()), "1.0", "1");
        var rules = await client.GetAsync("/api/auth/rules");
        Assert.True(rules.GetProperty("requires_email_code").GetBoolean());
        var error = await Assert.ThrowsAsync<ApiException>(() => client.GetAsync("/api/account/profile"));
        Assert.Equal(1001, error.Code);
    }
}
