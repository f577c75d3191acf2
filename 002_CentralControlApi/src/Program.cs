using CentralControlApi.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MySql;

namespace CentralControlApi
{
    /// <summary>
    /// The web API's start: the controllers, the CORS policy they name, the database under both
    /// context names, and the MQTT client whose "/SystemCommand/Stop" message stops the host.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers();
            builder.Services.AddCors(options => options.AddPolicy("AllowAllDomain",
                policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            builder.Services.AddDbContext<AuxDataContext>();
            builder.Services.AddDbContext<MilerelDataContext>();

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();

            MQTTClient.GetInstance().ServerReply += (sender, e) =>
            {
                if (e.ApplicationMessage.Topic == "/SystemCommand/Stop")
                {
                    CancelToken.GetInstance().Cancel();
                }
            };
            app.Start();
            app.WaitForShutdownAsync(CancelToken.GetInstance().Get().Token).Wait();
        }
    }
}
