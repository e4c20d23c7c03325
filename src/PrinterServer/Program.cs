/*
 * Builds the printer server's ASP.NET Core host, binds three settings sections for options
 * injection, registers its services and three hosted background services, and maps /health plus
 * the default MVC route. Services are singletons, so background workers, controllers and health
 * checks share one instance of each; HobexService alone is scoped. The empty partial Program lets
 * WebApplicationFactory<Program> in tests name this top-level entry point.
 */
using PrinterServer.Configuration;
using PrinterServer.Health;
using PrinterServer.Hosted;
using PrinterServer.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();

builder.Services.AddControllersWithViews();
builder.Services.Configure<PrintSettings>(builder.Configuration.GetSection("PrintSettings"));
builder.Services.Configure<SpoolerSettings>(builder.Configuration.GetSection("SpoolerSettings"));
builder.Services.Configure<WebsocketSettings>(builder.Configuration.GetSection("WebsocketSettings"));

builder.Services.AddSingleton<PrinterService>();
builder.Services.AddSingleton<WMIService>();
builder.Services.AddSingleton<ChannelService>();
builder.Services.AddSingleton<WebsocketService>();
builder.Services.AddSingleton<WebsocketEscPosService>();
builder.Services.AddSingleton<HobexWebsocketClientService>();
builder.Services.AddSingleton<WebsocketHobexService>();
// AddCheck<T> reuses a registered instance, so these checks report state that other singletons set
// on them, as HobexWebsocketClientService sets ConnectionEstablished.
builder.Services.AddSingleton<PrinterHealthCheck>();
builder.Services.AddSingleton<HobexHealthCheck>();
builder.Services.AddScoped<HobexService>();

builder.Services.AddHostedService<PrinterBackgroundService>();
builder.Services.AddHostedService<SpoolerBackgroundService>();
builder.Services.AddHostedService<WindowsServiceBackgroundService>();

builder.Services.AddHealthChecks()
    .AddCheck<PrinterHealthCheck>("printer")
    .AddCheck<HobexHealthCheck>("hobex");

var app = builder.Build();

app.MapHealthChecks("/health");
app.MapControllerRoute(name: "default", pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program { }
