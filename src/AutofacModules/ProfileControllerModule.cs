/*
 * Registers ProfileController and ProfileQueue as singletons. ProfileController has no As or
 * AsSelf call, so Autofac exposes it under its own type by default.
 */
using Autofac;
using CalroLia.Features.PickupPath.TheProfileQueue;
using CalroLia.Features.Profiling;

namespace CalroLia.AutofacModules
{
    class ProfileControllerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ProfileController>()
                .SingleInstance();
            builder.RegisterType<ProfileQueue>().AsSelf()
                .SingleInstance();
        }
    }
}
