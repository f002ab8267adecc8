/*
 * Builds a new WindowsUpdateTrust on every call from three compile-time string constants and a
 * one-entry list.
 */
using Gartevan.Data.Platform;

namespace Gartevan;

/// <summary>Build-time update trust settings.</summary>
internal static class WindowsUpdateConfiguration
{
    private const string Feed = "";
    private const string FeedP256SpkiBase64 = "";
    private const string PublisherSpkiSha256 = "";

    internal static WindowsUpdateTrust Approved() => new(Feed, PublisherSpkiSha256, FeedP256SpkiBase64, ["updates.example"]);
}
