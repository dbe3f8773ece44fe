/*
 * Round-trips one phone number and password through AutoLoginManager's save, load and clear calls,
 * and expects a load after clearing to give empty strings rather than null for both fields.
 */
using CallaRio;
using Xunit;

namespace CallaRio.Tests
{
    public class AutoLoginManagerTests
    {
        [Fact]
        public void SavesLoadsAndClearsCredentials()
        {
            AutoLoginManager.SaveCredentials("13800000000", "pw@1");
            var saved = AutoLoginManager.LoadCredentials();
            Assert.Equal("13800000000", saved.phoneNumber);
            Assert.Equal("pw@1", saved.password);

            AutoLoginManager.ClearCredentials();
            var cleared = AutoLoginManager.LoadCredentials();
            Assert.Equal("", cleared.phoneNumber);
            Assert.Equal("", cleared.password);
        }
    }
}
