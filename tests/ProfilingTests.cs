/*
 * Tests profiling of files dropped into the user's pickup path. Once the pickup monitor starts,
 * new files open ProfilingForm, which the test fills and saves on the form's own thread, and each
 * result is read back from the server. Two files written together must form one session and become
 * a document and a template. Each later single file must open the form again, and the pickup
 * folder must end up empty.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalroLia.Configuration;
using CalroLia.Features.PickupPath;
using CalroLia.Features.Profiling;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalroLia.Tests
{
    public class ProfilingTests
    {
        public ProfilingTests()
        {
            TestProgram.Start();
        }

        /// <summary>
        /// Takes the newest id the server lists as created of that kind and returns that item only
        /// once it has an upload success. An item created but not yet uploaded therefore still
        /// reads as null, and WaitFor keeps polling.
        /// </summary>
        private static JToken Created(string kind)
        {
            var ids = TestProgram.Get("webapp/state")[kind == "documents" ? "CreatedDocuments" : "CreatedTemplates"];
            var created = ids.Any() ? TestProgram.Get($"webapp/{kind}/{ids.Last()}") : null;
            return created != null && created["UploadSuccesses"].Any() ? created : null;
        }

        [Fact]
        public void FilesDroppedTogetherAreProfiledInOneSessionAndUploadedAsADocumentAndATemplate()
        {
            IoC.Resolve<ProfileController>();
            Assert.True(TestProgram.Run(() => IoC.Resolve<IPickupPathMonitor>().Start()));
            var pickupFolder = new DirectoryInfo(UsersPickupPath.Value).FullName;
            File.WriteAllText(Path.Combine(pickupFolder, "Minutes.docx"), "Minutes of the board meeting.");
            File.WriteAllText(Path.Combine(pickupFolder, "Agenda.dotx"), "Agenda template.");

            ProfilingForm form = null;
            Assert.True(TestProgram.WaitFor(() => (form = Application.OpenForms.OfType<ProfilingForm>().FirstOrDefault(open => open.Visible)) != null));
            // Reads run on the form's UI thread through BeginInvoke, and a form blocked for 20
            // seconds fails the test with a message instead of hanging it.
            T OnForm<T>(System.Func<T> read)
            {
                var call = form.BeginInvoke(read);
                Assert.True(call.AsyncWaitHandle.WaitOne(20000), "The profiling form stopped responding");
                return (T)form.EndInvoke(call);
            }

            var clients = form.Controls.OfType<ComboBox>().First();
            // More than one client entry shows the list has loaded, and the label shows both files
            // counted in one session.
            Assert.True(TestProgram.WaitFor(() => OnForm(() => clients.Items.Count) > 1
                && OnForm(() => form.Controls.OfType<Label>().First().Text) == "2 files to profile"));

            // The session's files come in either order; the minutes become a document, the agenda a template.
            void SaveCurrentFile() => OnForm(() =>
            {
                // The file on display decides the outcome: a link text starting with Agenda marks
                // the template.
                var template = form.Controls.OfType<LinkLabel>().Single().Text.StartsWith("Agenda");
                form.Controls.OfType<TextBox>().First().Text = template ? "Board agenda.dotx" : "Board minutes.docx";
                form.Controls.OfType<RadioButton>().Single(radio => radio.Text == "Template").Checked = template;
                // The first client and the first team by name: Acme Ltd and Commercial.
                if (!template) clients.SelectedIndex = form.Controls.OfType<ComboBox>().ElementAt(1).SelectedIndex = 1;
                form.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
                return true;
            });
            SaveCurrentFile();
            // The second save waits until the first has left one file in the session.
            Assert.True(TestProgram.WaitFor(() => OnForm(() => form.Controls.OfType<Label>().First().Text) == "1 file to profile"));
            SaveCurrentFile();
            JToken document = null, template = null;
            Assert.True(TestProgram.WaitFor(() => (document = Created("documents")) != null && (template = Created("templates")) != null));

            Assert.Equal("Board minutes.docx", (string)document["Name"]);
            // ContentText carries the content as text when it is at most 4096 bytes, so these
            // short texts come back whole.
            Assert.Equal(1, (int)document["ClientId"]);
            Assert.Equal(new[] {2}, document["TeamIds"].Select(id => (int)id));
            Assert.Equal("Minutes of the board meeting.", (string)document["ContentText"]);
            Assert.Equal("Board agenda.dotx", (string)template["Name"]);
            Assert.Equal("Agenda template.", (string)template["ContentText"]);
            Assert.True(TestProgram.WaitFor(() => !form.Visible));

            // Each file dropped after a document saved with a team opens the form again.
            for (var round = 1; round <= 5; round++)
            {
                var name = $"Notes {round}.txt";
                File.WriteAllText(Path.Combine(pickupFolder, name), name);
                Assert.True(TestProgram.WaitFor(() => form.Visible && OnForm(() => form.Controls.OfType<LinkLabel>().Single().Text).StartsWith($"Notes {round}")));
                SaveCurrentFile();
                // Created gives only the newest uploaded document, so matching this round's text
                // shows that this file, not an earlier one, was uploaded.
                Assert.True(TestProgram.WaitFor(() => !form.Visible && (string)Created("documents")?["ContentText"] == name));
            }

            Assert.Empty(Directory.GetFiles(pickupFolder));
        }
    }
}
