namespace CalroLia.Features.Requests
{
    /// <summary>
    /// A request handled asynchronously by the IAsyncRequestHandler registered for its type.
    /// </summary>
    public interface IAsyncRequest<TResult>
    {
    }
}
