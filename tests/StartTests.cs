/*
 * Tests that starting SendXML signs in, answers on its listener and moves an outgoing file to
 * success, and that AutoLoginApi returns an empty string for a wrong password but not for the
 * right one.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SendXML.Tests
{
    [Collection("SendXML")]
    public class StartTests
    {
        readonly Fixture fixture;

        public StartTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Start_signs_in_listens_and_runs_timer1()
        {
            string own = Path.Combine(fixture.Folder, Fixture.User);
            fixture.WithSendXML(Fixture.User, () =>
            {
                Assert.Equal("OK", Fixture.Ask("checkserver"));
                Fixture.ClaimFile(Path.Combine(own, "outgoing"), "start.xml", Fixture.TongHop("START1", "GD4797900000009", "Trần Thị B"));
                string sent = Path.Combine(own, "success", "start.xml");
                // Polls up to 60 times, 500 ms apart, so about 30 seconds, for start.xml to appear
                // under success.
                for (int i = 0; i < 60 && !File.Exists(sent); i++)
                    Thread.Sleep(500);
                Assert.True(File.Exists(sent));
            });
        }

        [Fact]
        public async Task A_wrong_password_gets_no_cookie()
        {
            // The prefix makes the password wrong, and an empty result means no cookie.
            Assert.Equal("", await InsurancePortal.AutoLoginApi(Fixture.User, "sai" + Fixture.Password, true));
            Assert.NotEqual("", await InsurancePortal.AutoLoginApi(Fixture.User, Fixture.Password, true));
        }
    }
}
