/*
 * Exposes ChartsPrototypeService as IChartsPrototypeService; with no lifetime set, each resolution
 * gets a fresh instance.
 */
using Autofac;
using talraRel.Services.Charts;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class ChartsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
             builder.RegisterType<ChartsPrototypeService>().As<IChartsPrototypeService>();
        }
    }
}
