/*
 * A request message that carries a single FileToBackup and is answered with a CommandResult.
 */
using CalroLia.Features.Requests;
using CalroLia.Models;

namespace CalroLia.Commands
{
    public class MakeBackUpCopyOfFileCommand : IRequest<CommandResult>
    {
        public MakeBackUpCopyOfFileCommand(FileToBackup file)
        {
            File = file;
        }

        public FileToBackup File { get; private set; }
    }
}
