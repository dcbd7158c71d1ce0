/*
 * Dispatches a request to its handler, synchronously or as a Task. TResult is inferred from the
 * request's type.
 */
using System.Threading.Tasks;

namespace CalroLia.Features.Requests
{
    public interface IRequestProcessor
    {
        TResult Process<TResult>(IRequest<TResult> request);
        Task<TResult> ProcessAsync<TResult>(IAsyncRequest<TResult> request);
    }
}
