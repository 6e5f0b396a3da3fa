using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FRStackWebApi.Services;
using Newtonsoft.Json.Serialization;

using FRStackWebApi;
using FRStackWebApi.SPE;
using FRStackWebApi.UDP;
using FRStackWebApi.STEPPIR;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using FRStackWebApi.Models;


namespace FRStackWebApi
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            svcConfig = new SvcConfigOptions();

            // Values are copied once at construction. The same instance is registered below, so
            // every service reads these values and not the live configuration.
            Configuration.GetSection("SVCConfig").Bind(svcConfig);
        }
        public IConfiguration Configuration { get; }
        public SvcConfigOptions svcConfig { get; }

        // This method gets called by the HOST enviroment. Use this method to add services to the container.
        // For more information on how to configure your application
        // visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // Dependency-injectors singletons must be added BEFORE using the 
            // dependency-injector in a service construtor.
            services.AddSingleton(typeof(SvcConfigOptions), svcConfig);

            // Both register ISteppIR. Resolving a single ISteppIR yields the last one (SteppIR2),
            // while IEnumerable<ISteppIR> yields both in registration order.
            services.AddSingleton(typeof(ISteppIR), typeof(SteppIR1));
            services.AddSingleton(typeof(ISteppIR), typeof(SteppIR2));

            services.AddSingleton(typeof(UDPMeterService));
            services.AddSingleton(typeof(UDPNetworkService));

            // Add the Main worker thread processing loop.
            services.AddHostedService<MainWorker>();

            // Enable literal string JSON conversion (no name conversions...)
            services.AddControllers().AddNewtonsoftJson(options =>
            {
                // DefaultContractResolver keeps property names as declared, so members such as
                // "callsign" or "MeterName" appear unchanged in JSON instead of camel-cased.
                options.SerializerSettings.ContractResolver = new DefaultContractResolver();
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment()) {
                app.UseDeveloperExceptionPage();
            }

            app.UseRouting();
            app.UseAuthorization();
            // Must run before the middleware below, or context.WebSockets cannot accept the
            // upgrade.
            app.UseWebSockets();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // Registered after UseEndpoints, so this runs only for requests no endpoint matched. A
            // controller route on "/meters" would take the request first.
            app.Use(async (context, next) =>
            {
                if(context.Request.Path == "/meters")
                {
                    if (context.WebSockets.IsWebSocketRequest)
                    {
                        // The request delegate must not return until tcs completes, because
                        // ASP.NET Core ends the connection once the pipeline returns.
                        System.Net.WebSockets.WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();

						// Task completion source signalled when the client socket is finished.
						TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();

						// add active client to list.
						MeterWSockets.AddSocket(ws, tcs);

                        // keep the request open until the client socket is finished.
                        await tcs.Task;
                    }
                    else
                    {
                        // A plain HTTP request to /meters is answered here and not passed on.
                        context.Response.StatusCode = 400;
                    }
                }
                else
                {
                    await next();
                }
            });
        }
    }
}
