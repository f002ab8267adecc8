/*
 * Defines an immutable value snapshot of a page's ad-block status, including a blocked count.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;

namespace Gartevan;

/// <summary>
/// As a record struct, two snapshots with equal field values compare equal.
/// </summary>
internal readonly record struct BrowserAdBlockPageStatus(
    bool Available,
    bool Enabled,
    bool SiteAllowed,
    int Blocked,
    long Epoch);
