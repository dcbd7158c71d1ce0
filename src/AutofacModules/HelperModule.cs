/*
 * Registers FileLockHelper under its own type as one instance shared across the container.
 */
using Autofac;
using CalroLia.Services.Helpers;

namespace CalroLia.AutofacModules
{
    class HelperModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<FileLockHelper>().AsSelf()
                .SingleInstance();
        }
    }
}
