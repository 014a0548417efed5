using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() => Assert.Equal("elsaviaSplitPaymentData".Length, 23);
    }
}
