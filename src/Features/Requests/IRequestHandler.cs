/*
 * Synchronous handler counterpart. TRequest must be an IRequest<TResult> with the same result
 * type.
 */
namespace CalroLia.Features.Requests
{
    public interface IRequestHandler<in TRequest, out TResult> : IRequestHandler where TRequest : IRequest<TResult>
    {
        TResult Handle(TRequest query);
    }
}
