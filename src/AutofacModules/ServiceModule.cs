/*
 * Registers the client, filter, team, file-manager, document-status and profile services under
 * their own types. The upload and online services are registered behind their interfaces. Every
 * one of these is a single shared instance, so state such as the uploads in progress is the same
 * for every consumer.
 */
using Autofac;
using CalroLia.Features.PickupPath.TheProfileQueue;
using CalroLia.Features.Profiling;
using CalroLia.Services;

namespace CalroLia.AutofacModules
{
    class ServiceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ClientService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<FilterService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<TeamService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<FileManagerService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<DocumentStatusService>().AsSelf()
                .SingleInstance();
            builder.RegisterType<ProfileService>().AsSelf()
                .SingleInstance();

            builder.RegisterType<FileUploadService>().As<IFileUploadService>()
                .SingleInstance();
            builder.RegisterType<GalsaLiaOnlineService>().As<IGalsaLiaOnlineService>()
                .SingleInstance();
            // FileMonitor is the one exception here: each resolve gets a new monitor, owned by
            // whoever resolved it.
            builder.RegisterType<FileMonitor>().AsSelf()
                .InstancePerDependency();
        }
    }
}
