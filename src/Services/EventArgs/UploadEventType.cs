/*
 * Lists the three stages an upload event can report: started, progressed and completed.
 */
namespace CalroLia.Services.EventArgs
{
  public enum UploadEventType
  {
    Started,
    Progressed,
    Completed
  }
}
