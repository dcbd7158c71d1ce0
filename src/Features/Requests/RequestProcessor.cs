/*
 * Dispatches a request to its handler in three steps: it closes the handler interface over the
 * request's runtime type and its result type, resolves that handler from a child Autofac scope,
 * and calls Handle through dynamic binding.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Autofac;

namespace CalroLia.Features.Requests
{
    public class RequestProcessor : IRequestProcessor
    {
        private readonly ILifetimeScope _lifetimeScope;

        public RequestProcessor(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }
        [DebuggerStepThrough]
        public TResult Process<TResult>(IRequest<TResult> request) 
        {
            // For a request of class Foo implementing IRequest<int>, this builds
            // IRequestHandler<Foo, int>, so the handler registered for the concrete class is the
            // one resolved.
            var handlerType = typeof(IRequestHandler<,>).MakeGenericType(request.GetType(), typeof(TResult));
            using (ILifetimeScope scope = _lifetimeScope.BeginLifetimeScope())
            {
                dynamic handler = scope.Resolve(handlerType);
                return handler.Handle((dynamic)request);
            }
        }

        public async Task<TResult> ProcessAsync<TResult>(IAsyncRequest<TResult> request)
        {
            Type handlerType = typeof(IAsyncRequestHandler<,>).MakeGenericType(request.GetType(), typeof(TResult));
            using (ILifetimeScope scope = _lifetimeScope.BeginLifetimeScope())
            {
                dynamic handler = scope.Resolve(handlerType);
                // The await sits inside the using block, so the scope and whatever it resolved are
                // disposed only after the handler's task completes.
                return await handler.Handle((dynamic)request);
            }
        }
    }
}
