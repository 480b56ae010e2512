/*
 * Registers three registry services by class and as IRegistryService;
 * IEnumerable<IRegistryService> yields all three, while a single IRegistryService resolves to
 * CydaDexRegistryService, registered last.
 */
using Autofac;
using talraRel.Services.RegistryAccess;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class RegistryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Empower96RegistryService>().AsSelf().As<IRegistryService>();
            builder.RegisterType<Empower8To95RegistryService>().AsSelf().As<IRegistryService>();
            builder.RegisterType<CydaDexRegistryService>().AsSelf().As<IRegistryService>();
        }
    }
}
