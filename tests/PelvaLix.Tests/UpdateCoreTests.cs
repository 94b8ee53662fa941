using PelvaLix.Updates;
using Xunit;

namespace PelvaLix.Tests;

public class UpdateCoreTests
{
    [Fact]
    public void VersionsCompareAsNumbers()
    {
        Assert.True(UpdateCore.IsNewer("1.10.0", "1.9.0"));
        Assert.False(UpdateCore.IsNewer("1.9.0", "1.10.0"));
    }
}
