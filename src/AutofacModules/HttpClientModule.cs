/*
 * Registers one HttpClient for the whole container. Every consumer that resolves HttpClient shares
 * it.
 */
using System.Net.Http;
using Autofac;

namespace CalroLia.AutofacModules
{
    public class HttpClientModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<HttpClient>().AsSelf()
                .SingleInstance();
        }
    }
}
