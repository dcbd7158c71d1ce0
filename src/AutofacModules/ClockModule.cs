/*
 * Registers Clock as the one IClock instance shared by the whole container.
 */
using Autofac;
using CalroLia.Features.Clock;

namespace CalroLia.AutofacModules
{
    public class ClockModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<Clock>().As<IClock>()
                .SingleInstance();
        }
    }
}
