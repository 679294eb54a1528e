/*
 * Builds the host with its content root at the program folder, so appsettings.json is read from
 * beside the executable whatever the working directory. Migrations run in a scope of their own
 * after Build and before RunAsync, so no hosted service starts on an old schema.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pellefen.PELNOTOR.Server;
using Pellefen.PELNOTOR.Server.Common.Helpers;
using Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;

const string configName = "appsettings.json";

// A first start without a settings file writes the default one beside the program and stops.
if (ConfigCreaterHelper.CreateConfigurationFile(configName))
{
    Console.WriteLine($"{configName} was not found: the default one was written to {AppContext.BaseDirectory}. Fill it in and start again.");
    return;
}

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddPelnotorServer(builder.Configuration);

using var host = builder.Build();

using (var scope = host.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<IMigrationService>().MigrateUp();
}

await host.RunAsync();
