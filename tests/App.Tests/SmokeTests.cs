using Xunit;

namespace App.Tests
{
  public class SmokeTests
  {
    [Fact]
    public void Runs() => Assert.Equal("iv", Localization.Strings.iv());
  }
}
