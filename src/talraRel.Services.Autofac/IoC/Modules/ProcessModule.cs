/*
 * Registers both process services by concrete type only, so consumers must request
 * EmpowerProcessService or CydaDexProcessService directly rather than an interface.
 */
using Autofac;
using talraRel.Services.Processes;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class ProcessModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<EmpowerProcessService>().AsSelf();
            builder.RegisterType<CydaDexProcessService>().AsSelf();
        }
    }
}
