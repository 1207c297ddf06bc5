using CyraLor;

namespace CyraLor.Tests;

public class ProjectLaunchTests
{
    [Fact]
    public void LinkParsesOnlyTheCyralorScheme()
    {
        Assert.Equal("c12345", ProjectLaunch.Parse("cyralor://start?norrorio_start=c12345"));
        Assert.Null(ProjectLaunch.Parse("cyralor://start?norrorio_start=c12345\n"));
    }
}
