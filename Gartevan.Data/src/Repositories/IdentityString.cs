namespace Gartevan.Data.Repositories;

/// <summary>A text kept as written, never run through the localisation that the UI's own strings go through.</summary>
public sealed record IdentityString(string Value);
