using Xunit;

namespace Backend.Tests
{
    public class MelleVanTests
    {
        [Fact]
        public void WithoutExactlyOneArgumentItPrintsItsUsage()
        {
            Assert.Equal("Usage: MelleVan.exe assembly_path", Programs.Run("mono", Programs.Exe("MelleVan.exe")).Trim());
        }
    }
}
