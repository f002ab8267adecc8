namespace Gartevan.Domain.Entities;

/// <summary>
/// 隧道健康探测判定。对齐 SaaS v1.0.0-rc13.4 三态探测协议：
/// 客户端每 30s 对 <c>server:96/tunnel-probe/vN/issuer/&lt;handle&gt;</c> 发 GET，
/// 配合 4.17 原有的 online 检查决定是否切换、绑定。
///
/// 命名遵循 .NET enum 风格：枚举项 PascalCase。
/// </summary>
public enum TunnelHealthVerdict
{
    /// <summary>节点正常工作（2xx 或 401/404+body.code==not_the_issuer）。</summary>
    KeepConnected,

    /// <summary>401/403+body.code==invalid_credential，token 失效需要重连（currentState=Rejected）。</summary>
    CredentialInvalid,

    /// <summary>5xx/TCP/DNS/TLS/timeout/节点链路不通，需降级重选（currentState=DegradedNode）。</summary>
    NodeUnreachable,

    /// <summary>token 已过期或节点已重启（boot_id 变化），绑定失效。前端处理同 NodeUnreachable。</summary>
    NodeRetired,
}
