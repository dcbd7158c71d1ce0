/*
 * Uses ConfigInjector to scan this module's assembly and the assembly holding Program for settings
 * classes and fill them from configuration. Each filled instance goes to the callback, which
 * registers it in Autofac as a singleton of its own type. Configuration entries that have no
 * settings class are allowed instead of failing the scan, and the ServiceBusConnectionString key
 * is left out. DoYourThing runs the scan.
 */
using ConfigInjector;
using Autofac;
using CalroLia.Configuration;
using CalroLia.Configuration.Providers;
using System.Reflection;
using ConfigInjector.Configuration;

namespace CalroLia.AutofacModules
{
    public class ConfigurationSettingsModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            ConfigurationConfigurator.RegisterConfigurationSettings()
                .FromAssemblies(ThisAssembly, Assembly.GetAssembly(typeof(Program)))
                .RegisterWithContainer(
                    configSetting =>
                    {
                        // Registering by concrete type lets consumers take a setting such as
                        // NumberOfBackupsToKeepPerFile directly as a constructor parameter, as
                        // MakeBackUpCopyOfFileCommandHandler does.
                        builder.RegisterInstance(configSetting)
                            .AsSelf()
                            .SingleInstance();
                    }
                )
                .AllowConfigurationEntriesThatDoNotHaveSettingsClasses(true)
                .ExcludeSettingKeys(nameof(ServiceBusConnectionString))
                .DoYourThing();
     
            // The folder-name providers have no lifetime call, so each resolve builds a new one.
            builder.RegisterType<BackupsFolderNameProvider>().As<BackupsFolderNameProvider>();
            builder.RegisterType<CopiesFolderNameProvider>().As<CopiesFolderNameProvider>();
        }
    }
}
