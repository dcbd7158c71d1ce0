/*
 * Checks startup wiring: the container resolves the services Program.Main uses, with
 * MessageProcessor and IPickupPathMonitor each returned as one shared instance. Context records
 * the notify icon, sets the ready balloon text and creates the files folder. The tray menu offers
 * four distinct actions.
 */
using System.Linq;
using System.Windows.Forms;
using Autofac;
using CalroLia.Features.Authentication;
using CalroLia.Features.PickupPath;
using CalroLia.Features.Profiling;
using CalroLia.Features.Requests;
using CalroLia.Features.SignalR.HubConnections;
using CalroLia.Features.UploadProgress;
using CalroLia.Services;
using Xunit;

namespace CalroLia.Tests
{
    public class StartupTests
    {
        public StartupTests()
        {
            TestProgram.Start();
        }

        [Fact]
        public void TheContainerResolvesWhatProgramMainResolves()
        {
            // Start sets IdentityEnabled false, so IAuthenticate resolves to Auth0Authenticator.
            Assert.IsType<Auth0Authenticator>(IoC.Resolve<IAuthenticate>());
            Assert.NotNull(IoC.Resolve<AppHubConnection>());
            Assert.Same(IoC.Resolve<MessageProcessor>(), IoC.Resolve<MessageProcessor>());
            Assert.Same(IoC.Resolve<IPickupPathMonitor>(), IoC.Resolve<IPickupPathMonitor>());
            Assert.NotNull(IoC.Resolve<IRequestProcessor>());
            Assert.NotNull(IoC.Resolve<ProfileController>());
            Assert.NotNull(IoC.Resolve<UploadProgressForm>());
            Assert.NotNull(IoC.Resolve<LoginFormService>());
            Assert.NotNull(IoC.Resolve<ClientService>());
            Assert.NotNull(IoC.Resolve<IFileUploadService>());
            // The using block disposes the resolved ProcessIcon.
            using (var processIcon = IoC.Resolve<ProcessIcon>())
            {
                Assert.NotNull(processIcon.Get());
            }
        }

        [Fact]
        public void TheContextCreatesTheFilesFolderAndSaysTheProgramIsReady()
        {
            // Program.Path is static and shared across tests, so it is saved here and put back at
            // the end.
            var savedPath = Program.Path;
            var notifyIcon = new NotifyIcon();

            // The constructed Context is discarded; its effects are checked through Program's
            // statics and the icon.
            new Context(notifyIcon);

            Assert.Same(notifyIcon, Program.NotifyIcon);
            Assert.Equal("GalsaLia Edit is ready", notifyIcon.BalloonTipText);
            Assert.True(System.IO.Directory.Exists(Program.Path));
            Program.Path = savedPath;
        }

        [Fact]
        public void TheTrayMenuOffersTheProgramsActions()
        {
            var menu = IoC.Resolve<ContextMenus>().Create();

            // Only ToolStripMenuItem entries are kept, and Distinct drops repeated texts while
            // keeping first-seen order.
            var texts = menu.Items.OfType<ToolStripMenuItem>().Select(item => item.Text).Distinct().ToArray();

            Assert.Equal(new[] { "Go to GalsaLia", "Connect to server", "About", "Exit" }, texts);
        }
    }
}
