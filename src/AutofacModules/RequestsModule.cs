/*
 * Scans this module's assembly and registers every type that closes IRequest<>,
 * IRequestHandler<,>, IAsyncRequest<> or IAsyncRequestHandler<,> under all of its interfaces. Each
 * of these is built fresh on every resolve. It then binds IRequestProcessor to RequestProcessor. A
 * new handler placed in this assembly needs no registration of its own.
 */
using Autofac;
using CalroLia.Features.Requests;

namespace CalroLia.AutofacModules
{
    public class RequestsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IRequest<>)).AsImplementedInterfaces().InstancePerDependency();
            // AsImplementedInterfaces also registers each handler under the non-generic
            // IRequestHandler base that both handler interfaces extend.
            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IAsyncRequest<>)).AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IAsyncRequestHandler<,>)).AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterType<RequestProcessor>().As<IRequestProcessor>().InstancePerDependency();
        }
    }
}
