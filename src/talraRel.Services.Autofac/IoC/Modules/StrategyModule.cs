/*
 * Registers the four removal strategies only under IRemovalStrategy, so they are reachable as a
 * collection such as IEnumerable<IRemovalStrategy>, not by class.
 */
using Autofac;
using talraRel.Services.RemovalStrategies;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class StrategyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Empower8To95RemovalStrategy>().As<IRemovalStrategy>();
            builder.RegisterType<Empower96RemovalStrategy>().As<IRemovalStrategy>();
            builder.RegisterType<Empower7RemovalStrategy>().As<IRemovalStrategy>();
            // Being registered last, this is what a lone IRemovalStrategy resolves to.
            builder.RegisterType<CydaDexRemovalStrategy>().As<IRemovalStrategy>();
        }
    }
}
