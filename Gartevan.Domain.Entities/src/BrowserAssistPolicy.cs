/*
 * Checks the input for each assistant tool before use. Consent maps a tool name to a purpose,
 * version and setting key and rejects unknown names, and Validate calls it as its first gate. The
 * translate and support tools take only text, and translate also needs a target from Targets.
 * Vision takes one PNG, JPEG or WebP image, and transcribe takes one short WAV recording, which is
 * walked chunk by chunk to check its format and length. Failures throw ArgumentException with a
 * user-facing message.
 */
using System.Text;

namespace Gartevan.Domain.Entities;

/// <summary>Closed tool vocabularies for the end-user assistant.</summary>
public static class BrowserAssistPolicy
{
    public static readonly string[] Targets = ["zh", "en", "ja", "ko", "fr", "de", "es", "ru", "vi", "th", "km"];
    public static (string Purpose, string Version, string Setting) Consent(string task) => task switch
    {
        "translate" => ("web_translation", "2", "feature.translate.enabled"),
        "vision" => ("vision_processing", "1", "feature.search_ai.enabled"),
        "transcribe" => ("voice_input", "2", "feature.search_ai.enabled"),
        "support" => ("ai_processing", "2", "feature.support_chat.enabled"),
        _ => throw new ArgumentException("不支持的工具。")
    };
    public static void Validate(string task, string? text, string? target, byte[]? media) {
        _ = Consent(task);
        if (task is "translate" or "support") {
            // Length is counted in Unicode scalar values, so a character outside the basic plane
            // counts once.
            if (string.IsNullOrWhiteSpace(text) || text.EnumerateRunes().Count() > 6_000) throw new ArgumentException("请输入不超过 6000 字的内容。");
            if (media is not null) throw new ArgumentException("此工具仅接收文字。");
            if (task == "translate" && !Targets.Contains(target)) throw new ArgumentException("请选择目标语言。");
            return;
        }
        // Only vision and transcribe reach this point, since Consent has rejected every other
        // name.
        if (!string.IsNullOrEmpty(text) || target is not null) throw new ArgumentException("此工具仅接收所选文件。");
        if (task == "vision") {
            // 6_291_456 bytes is 6 × 1,048,576, or 6 MiB. The format is judged only by the leading
            // signature bytes.
            if (media is not { Length: > 0 and <= 6_291_456 }) throw new ArgumentException("请选择不超过 6 MB 的 PNG、JPEG 或 WebP 图片。");
            bool png = media.Length >= 8 && media.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            bool jpeg = media.Length >= 3 && media[0] == 255 && media[1] == 216 && media[2] == 255;
            bool webp = media.Length >= 12 && Encoding.ASCII.GetString(media, 0, 4) == "RIFF" && Encoding.ASCII.GetString(media, 8, 4) == "WEBP";
            if (!png && !jpeg && !webp) throw new ArgumentException("图片格式不支持。");
            return;
        }
        // The 44-byte minimum fits the 12-byte RIFF/WAVE header, an 8-byte chunk header with a
        // 16-byte fmt payload, and an empty data chunk header. The maximum is 2 MiB.
        if (media is not { Length: >= 44 and <= 2_097_152 } || Encoding.ASCII.GetString(media, 0, 4) != "RIFF" || Encoding.ASCII.GetString(media, 8, 4) != "WAVE") throw new ArgumentException("请选择 30 秒以内的 WAV 录音。");
        bool fmt = false, data = false;
        int offset = 12;
        // Each chunk is a 4-byte id, a 4-byte length and a payload padded to an even size. The
        // length check keeps every read inside the array.
        while (offset + 8 <= media.Length) {
            uint length = BitConverter.ToUInt32(media, offset + 4);
            if (length > media.Length - offset - 8) throw new ArgumentException("录音文件不完整。");
            string id = Encoding.ASCII.GetString(media, offset, 4);
            int dataStart = offset + 8;
            if (id == "fmt ") {
                // Checks the standard fmt fields: PCM format 1, one channel, 16,000 Hz, a byte
                // rate of 32,000, block align 2 and 16 bits per sample.
                if (length < 16 || BitConverter.ToUInt16(media, dataStart) != 1
                    || BitConverter.ToUInt16(media, dataStart + 2) != 1
                    || BitConverter.ToUInt32(media, dataStart + 4) != 16_000
                    || BitConverter.ToUInt16(media, dataStart + 14) != 16
                    || BitConverter.ToUInt32(media, dataStart + 8) != 32_000
                    || BitConverter.ToUInt16(media, dataStart + 12) != 2) {
                    throw new ArgumentException("录音需为 16 kHz 单声道 PCM16 WAV。");
                }
                fmt = true;
            }
            if (id == "data") {
                // At 32,000 bytes per second, 960,000 bytes is 30 seconds. An odd size would split
                // a 16-bit sample.
                if (length > 960_000 || length == 0 || length % 2 != 0) {
                    throw new ArgumentException("录音需为 30 秒以内。");
                }
                data = true;
            }
            // Skips the pad byte after an odd payload: a 5-byte chunk at offset 12 moves on to 12
            // + 8 + 5 + 1 = 26.
            offset = checked(dataStart + (int)length + (int)(length & 1));
        }
        if (!fmt || !data) throw new ArgumentException("录音文件不完整。");
    }
}
public sealed class BrowserAssistLocalException : InvalidOperationException
{
    /// <summary>
    /// The key also serves as the exception message.
    /// </summary>
    public BrowserAssistLocalException(string localTextKey)
        : base(localTextKey) => LocalTextKey = localTextKey;
    public string LocalTextKey { get; }
}
