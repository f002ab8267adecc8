/*
 * Pairs a title with a URL string for a website shortcut.
 */
namespace Gartevan.Domain.Entities;
public sealed record WebsiteShortcut(string Title, string Url);
