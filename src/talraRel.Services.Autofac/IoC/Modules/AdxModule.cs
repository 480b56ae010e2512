/*
 * Binds IAdxRegistratorService to AdxRegistratorService, which Autofac creates anew for each
 * resolve by default.
 */
using Autofac;
using talraRel.Services.Adx;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class AdxModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AdxRegistratorService>().As<IAdxRegistratorService>();
        }
    }
}
