namespace CalroLia.Features.Requests
{
    /// <summary>
    /// A request handled synchronously by the IRequestHandler registered for its type.
    /// </summary>
    public interface IRequest<TResult>
    {
    }
}
