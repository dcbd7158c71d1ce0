/*
 * Checks the rules the edit, email and profiling jobs rely on, mostly by calling the client's
 * types directly. The checks cover backup rotation through IRequestProcessor, the order of
 * clients, teams and team filters from the profiling services, and the creation checks of Team,
 * Client, LocalFile, Filename and EmailAddress. Path shortening, Excel detection and log level
 * parsing are also covered. Error texts are compared exactly, so a change of wording fails a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CalroLia.Commands;
using CalroLia.Extensions;
using CalroLia.Features.Requests;
using CalroLia.Helpers;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Models.ValueObjects;
using CSharpFunctionalExtensions;
using Serilog.Events;
using Xunit;

namespace CalroLia.Tests
{
    /// <summary>
    /// The rules that the edit, email and profiling jobs rest on.
    /// </summary>
    public class RulesTests
    {
        public RulesTests()
        {
            TestProgram.Start();
        }

        [Fact]
        public void BackupsGoBesideTheFileAndOnlyTheNewestAreKept()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestProgram.Root, "backup-rule")).FullName;
            var file = Path.Combine(folder, "Report.docx");
            File.WriteAllText(file, "v1");
            var draft = Path.Combine(folder, "Report draft.docx");
            File.WriteAllText(draft, "draft");
            var processor = IoC.Resolve<IRequestProcessor>();
            // The draft is backed up once before the seven backups of Report. The counts below
            // then show that the limit of five applies per file name and leaves the draft's backup
            // alone.
            Assert.True(processor.Process(new MakeBackUpCopyOfFileCommand(FileToBackup.Create(draft).Value)).Succeeded);

            for (var i = 0; i < 7; i++)
            {
                var result = processor.Process(new MakeBackUpCopyOfFileCommand(FileToBackup.Create(file).Value));
                Assert.True(result.Succeeded);
                Thread.Sleep(5);
            }

            var backups = Directory.GetFiles(Path.Combine(folder, "backups")).Where(name => !name.Contains("draft")).OrderBy(name => name).ToArray();
            Assert.Equal(5, backups.Length);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "backups"), "Report draft*"));
            // Each kept backup is named Report, then digits, then .docx, and since the file never
            // changed, the last by name still holds v1.
            Assert.All(backups, backup => Assert.Matches(@"Report\d+\.docx$", backup));
            Assert.Equal("v1", File.ReadAllText(backups.Last()));
        }

        [Fact]
        public void ClientsComeSortedByNameAndTeamFiltersAreTheTeamsOwn()
        {
            var clients = TestProgram.Run(() => IoC.Resolve<Features.Profiling.ClientService>().GetAll()).Value;
            var teams = TestProgram.Run(() => IoC.Resolve<Features.Profiling.TeamService>().GetAll()).Value;
            var employmentFilters = TestProgram.Run(() => IoC.Resolve<Features.Profiling.FilterService>().GetAllForTeam(teams.Single(team => team.Name == "Employment"))).Value;

            Assert.Equal(clients.Select(client => client.Name).OrderBy(name => name), clients.Select(client => client.Name));
            // A client prints as its name followed by its code in brackets, and with no code as
            // just the name, as the Acme Ltd case below shows.
            Assert.Equal("Acme Ltd [ACM]", clients.First().ToString());
            Assert.Equal(new[] { "Commercial", "Employment" }, teams.Select(team => team.Name));
            // The Employment team's filters come in this order and include no other team's.
            Assert.Equal(new[] { "Discrimination", "Discrimination+", "Incapacity" }, employmentFilters.Select(filter => filter.Name));
        }

        [Fact]
        public void UnnamedTeamsAndClientsAreRefusedAndAnEmptyListStillBinds()
        {
            // A missing name is refused for both teams and clients, while a missing client code is
            // allowed.
            Assert.Equal("Name can not be empty", Team.Create(1, Maybe<string>.None).Error);
            Assert.Equal("Name can not be empty", Client.Create(1, Maybe<string>.None, "ACM").Error);
            Assert.Equal("Acme Ltd", Client.Create(1, "Acme Ltd", Maybe<string>.None).Value.ToString());

            using (var comboBox = new System.Windows.Forms.ComboBox())
            {
                // Binding an empty status list must not fail, and the drop-down width then equals
                // the box's width.
                comboBox.AssignData(new DocumentStatus[0]);
                Assert.Equal(comboBox.Width, comboBox.DropDownWidth);
            }
        }

        [Fact]
        public void LocalFileNeedsARootedExistingFileWithAnExtension()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestProgram.Root, "local-file-rule")).FullName;
            // The _t_12_t_ part is dropped from the display name, as checked below, and the size
            // is the four bytes of "text".
            var tagged = Path.Combine(folder, "Report_t_12_t_.docx");
            File.WriteAllText(tagged, "text");
            File.WriteAllText(Path.Combine(folder, "NoExtension"), "text");

            // Each failed check has its own message: an existing file without an extension, a
            // relative path, a missing file and an invalid character.
            Assert.Equal("Filename must have an extension", LocalFile.Create(Path.Combine(folder, "NoExtension")).Error);
            Assert.Equal("Path must contain a root", LocalFile.Create("relative.docx").Error);
            Assert.Equal("File must exist", LocalFile.Create(Path.Combine(folder, "Missing.docx")).Error);
            File.WriteAllText(Path.Combine(folder, "Re|port.docx"), "text");
            Assert.StartsWith("Filename contains invalid values", LocalFile.Create(Path.Combine(folder, "Re|port.docx")).Error);

            var localFile = LocalFile.Create(tagged).Value;
            Assert.Equal("Report.docx", localFile.DisplayName);
            Assert.Equal(4, localFile.Size);
        }

        [Fact]
        public void FilenameRefusesWindowsInvalidCharactersAndKeepsOnlyTheName()
        {
            Assert.StartsWith("Filename contains invalid values", Filename.Create("Re|port.docx").Error);
            Assert.Equal("Filename must have an extension", Filename.Create("Report").Error);
            Assert.Equal("Filename can not be empty", Filename.Create("   ").Error);
            // Surrounding spaces are trimmed and the folder part is removed, keeping only the file
            // name.
            Assert.Equal("Report.docx", Filename.Create(" folder/Report.docx ").Value.Value);
        }

        [Fact]
        public void LongLocalPathsAreCutKeepingTheIdentifierAndExtension()
        {
            // A 201-character folder plus a 105-character name plus "_2" gives 308, more than 259.
            // The result is cut to 259 while its end keeps "n_2.docx", so the name loses
            // characters but the suffix and extension stay. A short path only gets the suffix
            // before the extension.
            var folder = new string('f', 200) + "/";
            var name = new string('n', 100) + ".docx";

            var path = FileNameHelper.GetFullLocalPathAndFilename(folder, name, "_2");

            Assert.Equal(259, path.Length);
            Assert.EndsWith("n_2.docx", path);
            Assert.Equal("dir/Report_2.docx", FileNameHelper.GetFullLocalPathAndFilename("dir/", "Report.docx", "_2"));
        }

        [Fact]
        public void EmailAddressesAreChecked()
        {
            // A blank address and one without @ are refused, while multi-part domains such as
            // co.uk and mail.acme.legal are accepted.
            Assert.Equal("Email can not be empty", EmailAddress.Create(" ").FailureReason);
            Assert.Equal("Email is invalid", EmailAddress.Create("accounts.acme.test").FailureReason);
            Assert.Equal("accounts@acme.co.uk", (string)EmailAddress.Create("accounts@acme.co.uk").Value);
            Assert.Equal("accounts@mail.acme.legal", (string)EmailAddress.Create("accounts@mail.acme.legal").Value);
        }

        [Fact]
        public void ExcelFilesAreKnownByTheirExtension()
        {
            // Only the extension decides, here .xls against .docx.
            Assert.True(new FileInformation { FileName = "Budget.xls" }.IsAnExcelFile);
            Assert.False(new FileInformation { FileName = "Letter.docx" }.IsAnExcelFile);
        }

        [Fact]
        public void LogLevelsAcceptShortAndPrefixedNamesAndFallBackToInformation()
        {
            // Covers a short name, a name prefixed with LogEventLevel., and an unknown word that
            // falls back to Information.
            Assert.Equal(LogEventLevel.Warning, LogLevelHelper.GetClosestLogEventLevelMatch("WARN"));
            Assert.Equal(LogEventLevel.Error, LogLevelHelper.GetClosestLogEventLevelMatch("LogEventLevel.Error"));
            Assert.Equal(LogEventLevel.Information, LogLevelHelper.GetClosestLogEventLevelMatch("loud"));
        }
    }
}
