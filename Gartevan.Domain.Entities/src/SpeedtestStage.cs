namespace Gartevan.Domain.Entities;

/// <summary>
/// 一鍵測速（auto-test）當前階段。驅動 auto-test FAB 上的 phase chip 文案:
/// Idle → 隱藏 / SelectingServer → "正在選伺服器…"⇒ "伺服器X" / Download → "[伺服器X] 下載" / Upload → "[伺服器X] 上傳" / Loss → "[伺服器X] 封包遺失"。
///
/// Unknown 是兜底值: 序列化器拿到非法字符串時落到這裡, 前端 chip 不顯示 (避免 UI 字面常數 fallback)。
/// </summary>
public enum SpeedtestStage
{
    /// <summary>
    /// Unknown is zero, so a default or uninitialised value lands on the fallback that hides the
    /// chip rather than on a real stage; keep explicit numbers stable for serialised values.
    /// </summary>
    Unknown = 0,
    /// <summary>正在選伺服器（測每台節點 ICMP latency 找最低的）。chip 顯示「正在選伺服器…」。</summary>
    SelectingServer = 1,
    /// <summary>已選定伺服器, 準備開始流量測試。ICMP 結果保留在 chip 上持續顯示 5 秒。</summary>
    SelectedServer = 2,
    /// <summary>下載中（GET 期間）。chip 換成「下載」，伺服器 chip 留顯示。</summary>
    Download = 3,
    /// <summary>上傳中。chip 換成「上傳」。</summary>
    Upload = 4,
    /// <summary>封包遺失量測中（PUT 結束後, 與 5s 超時並行）。chip 換成「封包遺失」, 5s 超時自動落 Idle。</summary>
    Loss = 5,
}
