using SignalManagement;
using Xunit;

namespace Tests.SignalManagement
{
    public class SignalManagerTests
    {
        [Fact]
        public void Placeholder() { Assert.NotNull(new SignalManager()); }
    }
}
