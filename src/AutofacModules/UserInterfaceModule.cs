/*
 * ContextMenus and ProcessIcon have no lifetime call, so each resolve builds a new one.
 * LoginFormService is one shared instance.
 */
using Autofac;
using CalroLia.Features.Authentication;

namespace CalroLia.AutofacModules
{
    public class UserInterfaceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ContextMenus>().AsSelf();
            builder.RegisterType<LoginFormService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<ProcessIcon>().AsSelf();
        }
    }
}
