using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalroLia.Configuration;
using CalroLia.Features.PickupPath;
using CalroLia.Features.Profiling;
using Xunit;

namespace CalroLia.Tests
{
    public class ProfilingTests
    {
        public ProfilingTests()
        {
            TestProgram.Start();
        }

        [Fact]
        public void AFileDroppedInThePickupFolderIsProfiledAndUploadedAsANewDocument()
        {
            IoC.Resolve<ProfileController>();
            Assert.True(TestProgram.Run(() => IoC.Resolve<IPickupPathMonitor>().Start()));
            var pickupFolder = new DirectoryInfo(UsersPickupPath.Value).FullName;
            File.WriteAllText(Path.Combine(pickupFolder, "Minutes.docx"), "Minutes of the board meeting.");

            ProfilingForm form = null;
            Assert.True(TestProgram.WaitFor(() => (form = Application.OpenForms.OfType<ProfilingForm>().FirstOrDefault(open => open.Visible)) != null));
            var clients = form.Controls.OfType<ComboBox>().First();
            Assert.True(TestProgram.WaitFor(() => (int)form.Invoke(new System.Func<int>(() => clients.Items.Count)) > 1));
            form.Invoke(new MethodInvoker(() =>
            {
                form.Controls.OfType<TextBox>().First().Text = "Board minutes.docx";
                clients.SelectedIndex = 1;
                form.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            }));

            Newtonsoft.Json.Linq.JToken document = null;
            Assert.True(TestProgram.WaitFor(() => TestProgram.Get("webapp/state")["CreatedDocuments"].Any()
                && (document = TestProgram.Get($"webapp/documents/{TestProgram.Get("webapp/state")["CreatedDocuments"].Last()}"))["UploadSuccesses"].Any()));
            Assert.Equal("Board minutes.docx", (string)document["Name"]);
            Assert.Equal(1, (int)document["ClientId"]);
            Assert.Equal("Minutes of the board meeting.", (string)document["ContentText"]);
            Assert.True(TestProgram.WaitFor(() => !form.Visible));
            Assert.Empty(Directory.GetFiles(pickupFolder));
        }
    }
}
