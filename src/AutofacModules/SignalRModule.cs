/*
 * Registers one AppHubConnection under its own type, shared by every consumer that resolves it.
 */
using Autofac;
using CalroLia.Features.SignalR.HubConnections;
using Serilog;

namespace CalroLia.AutofacModules
{
    public class SignalRModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<AppHubConnection>()
                .SingleInstance();
        }
    }
}
