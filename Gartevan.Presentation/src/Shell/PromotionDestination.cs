/*
 * Maps promotion destination keywords to shell routes; unknown keywords give null, and both "me"
 * and "invite" open the Account route.
 */
namespace Gartevan.Presentation.Shell;

public static class PromotionDestination
{
    public static ShellRoute? Resolve(string value) => value switch
    {
        "home" => ShellRoute.Vpn,
        "me" => ShellRoute.Account,
        "membership" => ShellRoute.Membership,
        "nodes" => ShellRoute.Nodes,
        "messages" => ShellRoute.Messages,
        "support" => ShellRoute.Support,
        "speedtest" => ShellRoute.Speedtest,
        "invite" => ShellRoute.Account,
        _ => null
    };
}
