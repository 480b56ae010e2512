/*
 * Provides logging through NLogWrapper behind ILogWrapper, plus a string anonymizer.
 */
using Autofac;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;
using mio.Common.Logging.NLog;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class LogModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NLogWrapper>().As<ILogWrapper>();

            // RegisterInstance hands out this one anonymizer object on every resolve, unlike the
            // per-resolve NLogWrapper.
            builder.RegisterInstance(new StringAnonymizer()).As<IStringAnonymizer>();
        }
    }
}
