/*
 * IPickupPathService gets a new PickupPathService on every resolve. IPickupPathMonitor is one
 * shared PickupPathMonitor, so Start and StopMonitoring always act on the same monitor.
 */
using Autofac;
using CalroLia.Features.PickupPath;

namespace CalroLia.AutofacModules
{
    class PickupPathModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<PickupPathService>().As<IPickupPathService>();
            builder.RegisterType<PickupPathMonitor>().As<IPickupPathMonitor>()
                .SingleInstance();
        }
    }
}
