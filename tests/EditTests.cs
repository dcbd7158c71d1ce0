/*
 * Runs the client's edit flow against the local server. A webapp edit request gives alice the
 * lock, and MessageProcessor.Process then downloads and watches the file. Each test works on the
 * local copy and reads the item's state back over webapp endpoints, where Sha1 is the content hash
 * and a null Lock means nobody holds the lock. xUnit makes a new instance for each test, so
 * TestProgram.Start runs before every one.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroLia.Models;
using CalroLia.Services;
using CalroLia.Services.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalroLia.Tests
{
    /// <summary>
    /// The edit request, as the web application sends it: the lock is given to alice, then
    /// MessageProcessor fetches, watches and opens the file.
    /// </summary>
    public class EditTests
    {
        public EditTests()
        {
            TestProgram.Start();
        }

        /// <summary>
        /// Documents and templates number their ids separately, so the monitor is matched on both
        /// id and file type. Single fails the test when processing added no monitor or more than
        /// one.
        /// </summary>
        private static FileMonitor StartEditing(string kind, int id, int fileType)
        {
            Assert.True(TestProgram.Post($"webapp/{kind}/{id}/edit?user=alice").IsSuccessStatusCode);
            TestProgram.Run(() => IoC.Resolve<MessageProcessor>().Process(id, fileType));
            return Program.FileMonitors.Single(monitor => monitor.FileInformation.FileId == id && monitor.FileInformation.FileTypeId == fileType);
        }

        /// <summary>
        /// Uses the client's own hashing helper, so equality with the server's Sha1 text means the
        /// local bytes match the server's content.
        /// </summary>
        private static string LocalSha1(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Common.GetSha1ForStream(stream);
            }
        }

        [Fact]
        public void EachSaveIsCopiedAndUploadedAndUnlockReleasesTheLock()
        {
            var monitor = StartEditing("documents", 101, FileTypeIds.Document);
            Assert.Equal((string)TestProgram.Get("webapp/documents/101")["Sha1"], LocalSha1(monitor.FileToMonitor));

            Thread.Sleep(1100);
            File.AppendAllText(monitor.FileToMonitor, "A change saved by alice.");
            var localSha1 = LocalSha1(monitor.FileToMonitor);

            // The upload follows the save asynchronously, so the test polls until the server's
            // hash becomes that of the saved file.
            Assert.True(TestProgram.WaitFor(() => (string)TestProgram.Get("webapp/documents/101")["Sha1"] == localSha1));
            var copies = Path.Combine(Path.GetDirectoryName(monitor.FileToMonitor), "copies");
            Assert.Single(Directory.GetFiles(copies));
            // Store.Commit records an Upload audit for the uploader, so alice's login on the
            // newest audit shows the save went up as hers.
            Assert.Equal("alice", (string)TestProgram.Get("webapp/documents/101")["UploadAudits"].Last()["User"]);

            // Stopping must both drop the monitor from Program.FileMonitors and leave the server
            // with no lock holder.
            TestProgram.Run(() => monitor.Stop(true));

            Assert.DoesNotContain(monitor, Program.FileMonitors);
            Assert.Equal(JTokenType.Null, TestProgram.Get("webapp/documents/101")["Lock"].Type);
        }

        [Fact]
        public void ALocalCopyThatDiffersIsBackedUpBeforeItIsReplaced()
        {
            // This folder and file name are where the download writes template 201. The older,
            // different text must therefore be moved into backups rather than overwritten.
            var folder = Path.Combine(Program.Path, "201");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Template.dotx"), "An old local copy.");

            var monitor = StartEditing("templates", 201, FileTypeIds.Template);

            var backup = Directory.GetFiles(Path.Combine(folder, "backups")).Single();
            Assert.Equal("An old local copy.", File.ReadAllText(backup));
            Assert.Equal((string)TestProgram.Get("webapp/templates/201")["Sha1"], LocalSha1(monitor.FileToMonitor));
            Assert.Contains(IoC.Resolve<ContextMenus>().Create().Items.OfType<ToolStripMenuItem>(), item => item.Text == "Template.dotx"
                && item.DropDownItems.OfType<ToolStripItem>().Select(sub => sub.Text).SequenceEqual(new[] { "Edit", "Request Unlock", "Open Backups folder" }));

            TestProgram.Run(() => monitor.Stop(true));
        }

        [Fact]
        public void AnEditRequestForAFileTheServiceDoesNotKnowStopsAndTellsTheUser()
        {
            var messages = new System.Collections.Generic.List<string>();
            var processor = IoC.Resolve<MessageProcessor>();
            processor.DisplayMessageToUser += (sender, args) => messages.Add(args.Message);

            TestProgram.Run(() => processor.Process(999, FileTypeIds.Document));

            Assert.DoesNotContain(Program.FileMonitors, monitor => monitor.FileInformation.FileId == 999);
            Assert.Contains("Error while getting file information", messages);
            Assert.False(Directory.Exists(Path.Combine(Program.Path, "999")));
        }

        [Fact]
        public void ASaveAfterAnotherUserTookTheLockAsksToSaveLocallyAndKeepsTheirLock()
        {
            var monitor = StartEditing("documents", 103, FileTypeIds.Document);
            var remoteSha1 = (string)TestProgram.Get("webapp/documents/103")["Sha1"];
            // Bob takes the lock while alice is still editing, so her next save no longer holds a
            // valid lock.
            Assert.True(TestProgram.Post("webapp/documents/103/takelock?user=bob").IsSuccessStatusCode);

            Thread.Sleep(1100);
            File.AppendAllText(monitor.FileToMonitor, "A change alice can no longer upload.");

            SaveFileLocallyMessageToUser dialog = null;
            Assert.True(TestProgram.WaitFor(() => (dialog = Application.OpenForms.OfType<SaveFileLocallyMessageToUser>().FirstOrDefault()) != null));
            Assert.Contains("locked by Bob Baker", dialog.MessageToDisplay.Value);
            Assert.Equal("Error (Invalid Lock)", dialog.TitleToDisplay.Value);
            // The dialog is closed through Invoke on its own UI thread, because WinForms controls
            // may only be touched from the thread that created them.
            dialog.Invoke(new MethodInvoker(dialog.Close));

            // After the dialog closes, the monitor is removed and the server content keeps its
            // earlier hash. Bob still holds the lock, which shows alice's change was not uploaded.
            Assert.True(TestProgram.WaitFor(() => !Program.FileMonitors.Contains(monitor)));
            var state = TestProgram.Get("webapp/documents/103");
            Assert.Equal(remoteSha1, (string)state["Sha1"]);
            Assert.Equal("bob", (string)state["Lock"]["Holder"]);
        }
    }
}
