using Xunit;

namespace Kupec.Tests
{
    [Collection("stand-ins")]
    public class SecurityTests
    {
        public SecurityTests(StandIns standIns) { }

        [Fact]
        public void LicenceServerRefuses()
        {
            string message;
            Assert.False(Security.isAuthorized("L-1", "bot", "wallet", out message));
            Assert.Contains("403", message);
            Assert.Contains("licence refused", message);
        }
    }
}
