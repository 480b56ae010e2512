/*
 * Registers the file-system cleaners and the installer handler, and binds the
 * System.IO.Abstractions file system so consumers can depend on IFileSystem.
 */
using Autofac;
using talraRel.Services.FileSystem;
using talraRel.Services.Installer;

namespace talraRel.Services.Autofac.IoC.Modules
{
    public class FileSystemModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Empower8To95FileSystemCleaner>().AsSelf();
            builder.RegisterType<Empower96FileSystemCleaner>().AsSelf();
            builder.RegisterType<CydaDexFileSystemCleaner>().AsSelf();
            
            // AsSelf plus As lets this handler be resolved by its class or by
            // IEmpowerInstallerHandler.
            builder.RegisterType<LocalMachineInstallerHandler>().AsSelf().As<IEmpowerInstallerHandler>();

            builder.RegisterType<System.IO.Abstractions.FileSystem>().As<System.IO.Abstractions.IFileSystem>();
        }
    }
}
