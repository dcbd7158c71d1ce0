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
                Assert.True(form.Waiting);
                var fields = form.Controls.OfType<TextBox>().ToArray();
                var login = form.Controls.OfType<Button>().Single(button => button.Text == "Log in");
                var message = form.Controls.OfType<Label>().Last();

                fields[0].Text = "bob";
                login.PerformClick();
                Assert.Equal("Please enter your user name and password.", message.Text);
                Assert.Equal(DialogResult.None, form.DialogResult);

                fields[1].Text = "secret";
                login.PerformClick();
                Assert.True(TestProgram.WaitFor(() => form.DialogResult == DialogResult.OK));
                form.Close();
                Assert.False(form.Waiting);
            }

            IoC.Resolve<IAuthenticate>().AuthenticateUser("alice", "secret").Wait();
        }
    }
}
