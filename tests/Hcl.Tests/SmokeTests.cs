using Xunit;

namespace Hcl.Tests
{
  public class SmokeTests
  {
    [Fact]
    public void Builds()
    {
      Assert.True(true);
    }
  }
}
