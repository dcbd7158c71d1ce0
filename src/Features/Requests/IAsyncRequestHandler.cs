/*
 * Declares the awaitable handler for an IAsyncRequest<TResult>. The constraint ties TResult to the
 * request's declared result type.
 */
using System.Threading.Tasks;

namespace CalroLia.Features.Requests
{
    public interface IAsyncRequestHandler<in TRequest, TResult> : IRequestHandler where TRequest : IAsyncRequest<TResult>
    {
        Task<TResult> Handle(TRequest query);
    }
}
