/*
 * Builds and holds one Autofac container for the whole process behind static methods. Startup must
 * run before Resolve or Container are used, since both read the field it fills, and Shutdown
 * disposes that same container.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Serilog;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AutofacSerilogIntegration;

namespace CalroLia
{
    public static class IoC
    {
        private static IContainer _container;

        public static void Startup()
        {
            CreateContainer();
        }

        public static void Shutdown()
        {
            // Only an ObjectDisposedException is swallowed; any other exception from disposal
            // still propagates.
            try
            {
                _container.Dispose();
            }
            catch (ObjectDisposedException)
            { }
        }

        public static T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        private static IContainer CreateContainer(
            ContainerBuildOptions options = ContainerBuildOptions.None)
        {
            var builder = new ContainerBuilder();
            builder.RegisterLogger();
            // Autofac modules are taken from the assembly that defines Program.
            builder.RegisterAssemblyModules(typeof(Program).Assembly);

            var executingAssembly = Assembly.GetExecutingAssembly();
            // Only classes deriving from Form are registered; Form itself is left out because
            // IsSubclassOf is false for the type itself.
            builder.RegisterAssemblyTypes(executingAssembly)
                .Where(type => type.IsSubclassOf(typeof (Form)));

            _container = builder.Build(options);
            return _container;
        }

        public static IContainer Container => _container;
    }
}
