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
            T OnForm<T>(System.Func<T> read) => (T)form.Invoke(read);
            var clients = form.Controls.OfType<ComboBox>().First();
            Assert.True(TestProgram.WaitFor(() => OnForm(() => clients.Items.Count) > 1
                && OnForm(() => form.Controls.OfType<Label>().First().Text) == "2 files to profile"));

            // The session's files come in either order; the minutes become a document, the agenda a template.
            void SaveCurrentFile() => form.Invoke(new MethodInvoker(() =>
            {
                var template = form.Controls.OfType<LinkLabel>().Single().Text.StartsWith("Agenda");
                form.Controls.OfType<TextBox>().First().Text = template ? "Board agenda.dotx" : "Board minutes.docx";
                form.Controls.OfType<RadioButton>().Single(radio => radio.Text == "Template").Checked = template;
                if (!template) clients.SelectedIndex = 1;
                form.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            }));
            SaveCurrentFile();
            Assert.True(TestProgram.WaitFor(() => OnForm(() => form.Controls.OfType<Label>().First().Text) == "1 file to profile"));
            SaveCurrentFile();
            JToken document = null, template = null;
            Assert.True(TestProgram.WaitFor(() => (document = Created("documents")) != null && (template = Created("templates")) != null));

            Assert.Equal("Board minutes.docx", (string)document["Name"]);
            Assert.Equal(1, (int)document["ClientId"]);
            Assert.Equal("Minutes of the board meeting.", (string)document["ContentText"]);
            Assert.Equal("Board agenda.dotx", (string)template["Name"]);
            Assert.Equal("Agenda template.", (string)template["ContentText"]);
            Assert.True(TestProgram.WaitFor(() => !form.Visible));
            Assert.Empty(Directory.GetFiles(pickupFolder));
        }
    }
}
