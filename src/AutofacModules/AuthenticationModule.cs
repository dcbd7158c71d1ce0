/*
 * Picks, while the container is built, which authenticator backs IAuthenticate, based on
 * Program.RemoteFeatureFlags.IdentityEnabled. With the flag on, IdentityAuthenticator is
 * registered together with one AuthClient built from the IdentityUrl, IdentityClient and
 * IdentityScope app settings. With it off, Auth0Authenticator is registered with one LoginClient
 * built from values resolved out of the container. Both branches register their authenticator and
 * client as single shared instances.
 */
using Autofac;
using BusinessFitness.Identity.DesktopClientCore;
using BusinessFitness.Login;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using static System.Configuration.ConfigurationManager;

namespace CalroLia.AutofacModules
{
    public class AuthenticationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The flag is read once, here in Load. Changing it after the container is built has no
            // effect until a new container is built.
            if (Program.RemoteFeatureFlags.IdentityEnabled)
            {
                builder.RegisterType<IdentityAuthenticator>()
                    .As<IAuthenticate>()
                    .SingleInstance();
                // The lambda runs on the first resolve, so the app settings are read then and not
                // at Load. The resulting client is kept for the container's lifetime.
                builder
                    .Register(c => new AuthClient(AppSettings["IdentityUrl"],
                                                  AppSettings["IdentityClient"], 
                                                  AppSettings["IdentityScope"], 
                                                  "GalsaLia_EditApp", 
                                                  true))
                    .AsSelf()
                    .SingleInstance();
            }
            else
            {
                builder.RegisterType<Auth0Authenticator>()
                    .As<IAuthenticate>().SingleInstance();
                // AUTH0_CLIENT_ID, AUTH0_CONNECTION and Auth0BaseUri must be registered elsewhere
                // in the container, or resolving LoginClient throws.
                builder
                    .Register(
                              c => new LoginClient(c.Resolve<AUTH0_CLIENT_ID>(),
                                               c.Resolve<AUTH0_CONNECTION>(), "EditApp", "", true, c.Resolve<Auth0BaseUri>().ToString(), false))
                    .AsSelf()
                    .SingleInstance();
            }
        }
    }
}
