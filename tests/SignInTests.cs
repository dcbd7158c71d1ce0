/*
 * Tests sign-in in three ways: the login form's check for a blank password and its success path,
 * the UserUpdated event on Auth0Authenticator, and IdentityAuthenticator's expiry check on tokens
 * built by hand. The constructor calls TestProgram.Start, which sets the program up and signs in
 * as alice only on its first call, so every test shares one container.
 */
using System.Linq;
using System.Windows.Forms;
using CalroLia.Features.Authentication;
using Xunit;

namespace CalroLia.Tests
{
    public class SignInTests
    {
        public SignInTests()
        {
            TestProgram.Start();
        }

        [Fact]
        public void TheLoginFormRefusesABlankPasswordAndSignsInWithBoth()
        {
            using (var form = IoC.Resolve<LoginForm>())
            {
                form.Show();
                // The form reports Waiting while it is shown, and the last assertion expects it to
                // be cleared on close.
                Assert.True(form.Waiting);
                // Fields are taken by their order in Controls: index 0 is treated as the user name
                // and index 1 as the password.
                var fields = form.Controls.OfType<TextBox>().ToArray();
                var login = form.Controls.OfType<Button>().Single(button => button.Text == "Log in");
                var message = form.Controls.OfType<Label>().Last();

                fields[0].Text = "bob";
                // With only the user name filled, the click must show the message and leave
                // DialogResult at None.
                login.PerformClick();
                Assert.Equal("Please enter your user name and password.", message.Text);
                Assert.Equal(DialogResult.None, form.DialogResult);

                fields[1].Text = "secret";
                login.PerformClick();
                // Sign-in completes asynchronously, so WaitFor pumps the message queue for up to
                // 20 seconds until the form sets OK.
                Assert.True(TestProgram.WaitFor(() => form.DialogResult == DialogResult.OK));
                form.Close();
                Assert.False(form.Waiting);
            }

            // Signs in as alice again, the user Start signed in, on a pool thread so no
            // continuation waits on the blocked test thread.
            TestProgram.Run(() => IoC.Resolve<IAuthenticate>().AuthenticateUser("alice", "secret"));
        }

        [Fact]
        public void ListenersToldOfASignInSeeTheUserSignedIn()
        {
            var authenticator = new Auth0Authenticator(Serilog.Log.Logger, IoC.Resolve<BusinessFitness.Login.LoginClient>());
            var seen = new System.Collections.Generic.List<bool>();
            // The handler reads IsUserAuthenticated when the event fires, so the single true entry
            // shows the state was set before listeners ran.
            authenticator.UserUpdated += (sender, args) => seen.Add(authenticator.IsUserAuthenticated());

            Assert.True(TestProgram.Run(() => authenticator.AuthenticateUser("alice", "secret")));

            Assert.Equal(new[] { true }, seen);
        }

        [Fact]
        public void AnExpiredIdentityTokenSignsTheUserOutAndAnUnreadableOneIsNotCountedAsExpired()
        {
            var authenticator = new IdentityAuthenticator(Serilog.Log.Logger, new BusinessFitness.Identity.DesktopClientCore.AuthClient("", "", "", "", true));
            // The token has a fixed first segment, a payload of base64 JSON with sub and exp and
            // its '=' padding trimmed, and an empty third segment.
            string Token(long expires) => "eyJhbGciOiJub25lIn0." + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "{\"sub\":\"alice\",\"exp\":" + expires + "}")).TrimEnd('=') + ".";

            Assert.False(authenticator.IsJwtTokenExpired(Token(System.DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds())));
            Assert.True(authenticator.IsJwtTokenExpired(Token(System.DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds())));
            // A string with no token shape returns false rather than throwing.
            Assert.False(authenticator.IsJwtTokenExpired("not a token"));
            Assert.False(authenticator.IsUserAuthenticated());
        }
    }
}
