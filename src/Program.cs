/*
 * Builds the web host on an Autofac container. When the "plugins" setting names a folder, every
 * type in each DLL there is registered under its full name. The request pipeline enables
 * WebSockets and then hands requests to the dispatch middleware.
 */
using System.IO;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace assistant.host {
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>((context, builder) =>
            {
                // Any default configuration source can set this, for example the command-line pair
                // "--plugins <folder>" that the tests pass. Without it, no plugin types are
                // registered.
                string plugins = context.Configuration["plugins"];
                if (plugins == null)
                    return;

                foreach (string dll in Directory.GetFiles(plugins, "*.dll"))
                {
                    // Each type is registered as object, keyed by its full name, and the container
                    // hands out one shared instance of it.
                    builder.RegisterAssemblyTypes(Assembly.LoadFrom(dll))
                    .Keyed<object>(t => t.FullName)
                    .SingleInstance();
                }
            })
            .ConfigureWebHostDefaults(web => web.Configure(app =>
            {
                // WebSocket support is added before the dispatch middleware, so upgrade requests
                // can be accepted by the time they reach it.
                app.UseWebSockets();
                app.UseMiddleware<WebSocketMessageDispatchMiddleware>();
            }));
        }
    }
}
