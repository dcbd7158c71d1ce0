// Stand-in for the AutofacSerilogIntegration library (not served by any registry here): RegisterLogger only.
using Autofac;
using Serilog;

namespace AutofacSerilogIntegration
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Components that ask for Serilog's ILogger get the static logger as it stands when they are resolved.
        /// </summary>
        public static void RegisterLogger(this ContainerBuilder builder)
        {
            builder.Register(c => Log.Logger).As<ILogger>().ExternallyOwned();
        }
    }
}
