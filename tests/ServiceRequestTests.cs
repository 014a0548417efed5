using Xunit;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    public class ServiceRequestTests : IClassFixture<PluginRun>
    {
        private readonly PluginRun run;

        public ServiceRequestTests(PluginRun run)
        {
            this.run = run;
        }

        [Fact]
        public void Ping_AnswersPong()
        {
            var answer = run.Service.Request("ping", new { timestamp = "2026-12-15T10:00:00Z" });

            Assert.Equal("pong", (string)answer["description"]);
            Assert.Equal("healthy", (string)answer["data"]["module_status"]);
        }
    }
}
