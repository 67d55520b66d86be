using LeanMcp;
using LeanMcp.Licensing;
using LeanMcp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);

// stdout carries the MCP protocol, so every log line goes to stderr.
builder.Logging.ClearProviders();
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<IFingerprintService, WindowsFingerprintService>();
}
else if (OperatingSystem.IsMacOS())
{
    builder.Services.AddSingleton<IFingerprintService, MacFingerprintService>();
}
else
{
    builder.Services.AddSingleton<IFingerprintService, LinuxFingerprintService>();
}

builder.Services.AddSingleton(_ => new HttpClient());
builder.Services.AddSingleton<KeygenClient>();
// One instance answers the tools and runs the heartbeat.
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService(services => services.GetRequiredService<LicenseService>());
builder.Services.AddSingleton<LeanService>();
builder.Services.AddSingleton<MathlibService>();
builder.Services.AddSingleton<FileAnalysisService>();

builder.Services
    .AddMcpServer()
    .WithStdioServerTransport()
    .WithTools<LeanTools>();

var host = builder.Build();
await host.Services.GetRequiredService<LicenseService>().InitializeLicenseAsync();
await host.RunAsync();
