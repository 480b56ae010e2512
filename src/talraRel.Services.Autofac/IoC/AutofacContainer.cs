/*
 * Builds the application's Autofac container by loading every service module into one builder,
 * then returns the finished container for callers to resolve services from.
 */
using Autofac;
using talraRel.Services.Autofac.IoC.Modules;

namespace talraRel.Services.Autofac.IoC
{
    public static class AutofacContainer
    {
        public static IContainer InitializeContainer()
        {
            var builder = new ContainerBuilder();

            builder.RegisterModule<ProcessModule>();
            builder.RegisterModule<RegistryModule>();
            builder.RegisterModule<UserModule>();
            builder.RegisterModule<FileSystemModule>();
            builder.RegisterModule<AdxModule>();
            builder.RegisterModule<LogModule>();
            builder.RegisterModule<StrategyModule>();
            builder.RegisterModule<ChartsModule>();
            
            // Build fixes the set of registrations, so every module has to be added above this
            // call.
            return builder.Build();
        }
    }
}
