/*
 * Lets plugins register their services on an Autofac ContainerBuilder, either as one shared
 * instance or as a new instance for each resolution.
 */
using Autofac;
using RalteRex.Common.Plugin;

namespace RalteRex.Gui.Services
{
    internal class AutofacPluginServiceRegistry : IPluginServiceRegistry
    {
        ContainerBuilder builder;
        public AutofacPluginServiceRegistry(ContainerBuilder builder)
        {
            this.builder = builder;
        }
        public void AddSingleton<TService>() where TService : class
        {
            builder.RegisterType<TService>().SingleInstance();
        }

        public void AddTransient<TService>() where TService : class
        {
            builder.RegisterType<TService>().InstancePerDependency();
        }
    }
}
