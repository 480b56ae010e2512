/*
 * Registers four user types by class and as IUser; one IUser resolves to Empower96User, the last
 * registration, while IEnumerable<IUser> returns all four in this order.
 */
using Autofac;
using talraRel.Services.User;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class UserModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CydaDexUser>().AsSelf().As<IUser>();
            builder.RegisterType<Empower8To95User>().AsSelf().As<IUser>();
            builder.RegisterType<Empower7User>().AsSelf().As<IUser>();
            builder.RegisterType<Empower96User>().AsSelf().As<IUser>();
        }
    }
}
