namespace CalroLia.Features.Requests
{
    /// <summary>
    /// Marker shared by the synchronous and asynchronous handler contracts.
    /// </summary>
    public interface IRequestHandler
    {
    }
}
