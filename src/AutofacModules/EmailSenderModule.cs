/*
 * Registers EmailSender as the single ISendEmail instance, so every consumer that drafts email
 * gets the same object.
 */
using Autofac;
using CalroLia.Features.Email;

namespace CalroLia.AutofacModules
{
    public class EmailSenderModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<EmailSender>().As<ISendEmail>()
                .SingleInstance();
        }
    }
}
