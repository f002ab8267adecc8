namespace Gartevan.Data.Network;

/// <summary>The account calls made on the client itself, with the session it holds.</summary>
public sealed partial class ApiClient
{
    /// <summary>The rules of binding an email (GET /api/auth/rules), refused when the session is no longer <paramref name="generation"/>.</summary>
    public async Task<SecuritySettings> SecuritySettingsAsync(int generation, CancellationToken cancellationToken)
    {
        var (held, current) = (SessionToken, SessionGeneration);
        if (generation != current) throw new InvalidOperationException("登录状态已变化，请重试");
        var reply = await SendAsync(HttpMethod.Get, "/api/auth/rules", null, null, held, cancellationToken);
        return new SecuritySettings(reply.GetProperty("requires_email_code").GetBoolean());
    }

    /// <summary>The service's record of consent to content processing for one purpose (GET /api/account/consents/{purpose}).</summary>
    public async Task<ContentConsent> ContentConsentAsync(string purpose) =>
        ApiJson.Read<ContentConsent>(await GetAsync("/api/account/consents/" + Uri.EscapeDataString(purpose)));

    /// <summary>Withdraws that consent on the service (DELETE /api/account/consents/{purpose}).</summary>
    public Task RevokeContentConsentAsync(string purpose) =>
        SendAsync(HttpMethod.Delete, "/api/account/consents/" + Uri.EscapeDataString(purpose), null, null);
}

public sealed record SecuritySettings(bool RequiresEmailCode);

/// <summary>State: "granted", "sending", "revoking" or "none".</summary>
public sealed record ContentConsent(string State);
