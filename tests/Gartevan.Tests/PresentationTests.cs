using Gartevan.Presentation.Shell;

namespace Gartevan.Tests;

public class ShellStateTests
{
    [Fact]
    public void NavigateSetsRouteAndTitleAndRefusesUndeclaredRoutes()
    {
        var state = new ShellState();
        state.Navigate(ShellRoute.Speedtest);
        Assert.Equal("网络测速", state.Title);
        Assert.Throws<ArgumentOutOfRangeException>(() => state.Navigate((ShellRoute)99));
        Assert.Equal(ShellRoute.Speedtest, state.Route);
    }
}
