/*
 * Registers MessageProcessor under its own type as a single instance, so every resolver shares it
 * and any state it holds.
 */
using Autofac;
using CalroLia.Services;

namespace CalroLia.AutofacModules
{
    public class ProcessorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<MessageProcessor>().AsSelf()
                .SingleInstance();
        }
    }
}
