// Stand-in for the service's HTTP API: the error reply and the session lookup every endpoint shares.
namespace Gartevan.Stubs.ApiServer;

public static class ApiReplies
{
    /// <summary>The service's error reply: {"error": {"code", "reason", "message", "retry_after"}}.</summary>
    public static IResult Error(int status, int code, string message, string? reason = null, int? retryAfter = null) =>
        Results.Json(new { error = new { code, reason, message, retry_after = retryAfter } }, statusCode: status);

    public static IResult NoSession() => Error(401, 1001, "登录已失效，请重新登录");
    public static IResult Invalid(string message, string reason = "invalid") => Error(400, 1002, message, reason);
    public static IResult RateLimited(TimeSpan wait) => Error(429, 2011, "请求频繁，请稍后再试", retryAfter: (int)Math.Ceiling(wait.TotalSeconds));

    /// <summary>
    /// Runs <paramref name="work"/> under the state lock for the account of the bearer token, or answers 1001.
    /// While the account's deletion is pending, only calls that allow it run; the rest answer 3002.
    /// </summary>
    public static IResult WithSession(this ApiState state, HttpRequest request, Func<Account, Session, IResult> work, bool allowPendingDeletion = false)
    {
        lock (state.Sync)
        {
            if (state.SessionOf(request) is not { Revoked: false } session || !state.Accounts.TryGetValue(session.Uid, out var account) || account.Deleted)
                return NoSession();
            if (account.DeletionDueAt is not null && !allowPendingDeletion) return Error(409, 3002, "账号删除确认中，暂时不能进行此操作");
            session.LastActiveAt = state.Now;
            return work(account, session);
        }
    }
}
