/*
 * Checks the email request end to end. A webapp email request on document 102 gives alice the lock
 * and reaches the client over the AppHub SignalR connection as an EmailDocumentRequest whose
 * payload prints as the document id. EmailFileCommand, run through IRequestProcessor, must then
 * succeed, leave Invoice.xlsx in Program.Path/102 and release the lock on the server.
 */
using CalroLia.Commands;
using CalroLia.Features.Requests;
using CalroLia.Features.SignalR.HubConnections;
using CalroLia.Models;
using CSharpFunctionalExtensions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalroLia.Tests
{
    public class EmailTests
    {
        public EmailTests()
        {
            TestProgram.Start();
        }

        [Fact]
        public void TheHubDeliversTheWebApplicationsEmailRequestAndTheHandlerReleasesTheLock()
        {
            var hub = IoC.Resolve<AppHubConnection>();
            object received = null;
            TestProgram.Run(() => hub.BuildNewConnection());
            hub.NewConnectionStarting += (sender, args) => hub.RegisterEventHandler("EmailDocumentRequest", request => received = request);
            Assert.True(hub.Start());

            Assert.True(TestProgram.Post("webapp/documents/102/email?user=alice").IsSuccessStatusCode);
            Assert.True(TestProgram.WaitFor(() => received != null));
            hub.Stop();
            Assert.Equal("102", received.ToString());
            Assert.Equal("alice", (string)TestProgram.Get("webapp/documents/102")["Lock"]["Holder"]);

            var result = TestProgram.Run(() => IoC.Resolve<IRequestProcessor>().ProcessAsync<Result>(new EmailFileCommand(102, FileTypeIds.Document)));

            // The failure's error text is passed as the assertion message, so a failing run shows
            // why the command failed.
            Assert.True(result.IsSuccess, result.IsFailure ? result.Error : null);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Program.Path, "102", "Invoice.xlsx")));
            Assert.Equal(JTokenType.Null, TestProgram.Get("webapp/documents/102")["Lock"].Type);
        }
    }
}
