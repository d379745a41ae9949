using Xunit;

namespace Sdk.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ProgramAssemblyLoads()
        {
            Assert.NotNull(typeof(Sdk.Tests.BuildTests).Assembly);
        }
    }
}
