/*
 * Checks that UserInfo.FromJson maps a login reply's snake_case keys onto its properties and keeps
 * the time fields as strings. It must return null for non-JSON text, for a JSON array, and for an
 * object carrying only a game_name.
 */
using CallaRio;
using Xunit;

namespace CallaRio.Tests
{
    public class UserInfoTests
    {
        [Fact]
        public void LoginReplyGivesTheUser()
        {
            var user = UserInfo.FromJson("{\"phone\":\"13800000000\",\"password\":\"pw\",\"user_name\":\"Li\",\"expiry_time\":\"1767225600\",\"dk_time\":\"3600\",\"dj_time\":\"0\"}");

            Assert.Equal("13800000000", user.PhoneNumber);
            Assert.Equal("pw", user.UserPs);
            Assert.Equal("Li", user.UserName);
            Assert.Equal("1767225600", user.ExpiryTimeString);
            Assert.Equal("3600", user.DkTime);
            Assert.Equal("0", user.DjTime);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("[{\"phone\":\"13800000000\"}]")]
        [InlineData("{\"game_name\":\"GameA\"}")]
        public void TextThatIsNotAUserGivesNull(string text)
        {
            Assert.Null(UserInfo.FromJson(text));
        }
    }
}
