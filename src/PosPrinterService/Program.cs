using PosPrinterService;
using PosPrinterService.Services;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;

internal class Program
{
    private static void Main(string[] args)
    {
        // Required on .NET Core for Windows-1251 (Cyrillic ESC/POS code page)
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // Port can be overridden via the POSPRINTER_PORT environment variable.
        var envPort = Environment.GetEnvironmentVariable("POSPRINTER_PORT");
        // An empty variable counts as unset, so the default port 8032 is used.
        var port = !string.IsNullOrEmpty(envPort) ? envPort : "8032";
        // Only the loopback address is bound, so callers on other machines cannot connect to this
        // port.
        builder.WebHost.UseUrls($"http://localhost:{port}");

        // Drops the default providers so only the single-line console and debug output below
        // remain.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => { o.TimestampFormat = "yyyy-MM-dd HH:mm:ss "; o.SingleLine = true; });
        builder.Logging.AddDebug();

        // Printer entries come from the Printing section. A key missing there later fails in
        // GetConfig.
        builder.Services.Configure<PrintingOptions>(builder.Configuration.GetSection("Printing"));
        // One instance for the whole process, so its two senders are shared by all requests.
        builder.Services.AddSingleton<PrinterService>();
        builder.Services.AddControllers(o =>
        {
            // Nullable ref types in the models shouldn't make their JSON properties mandatory
            o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        });
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c => c.SchemaFilter<PosSwaggerExamplesFilter>());

        var app = builder.Build();

        // Swagger UI always on - it's a local service.
        app.UseSwagger();
        app.UseSwaggerUI();

        app.UseCors();
        app.MapControllers();

        var log = app.Services.GetRequiredService<ILogger<Program>>();
        log.LogInformation("╔════════════════════════════════════╗");
        log.LogInformation("║  POS Printer Service Starting      ║");
        log.LogInformation("╚════════════════════════════════════╝");
        log.LogInformation("Listening on: http://localhost:{Port}", port);
        log.LogInformation("API Documentation: http://localhost:{Port}/swagger", port);

        try { app.Run(); }
        catch (Exception ex)
        {
            // Catches the silent "closes" cause: port already in use, config errors.
            var path = Path.Combine(AppContext.BaseDirectory, "posprint-error.log");
            // Appends so earlier failures are kept. The rethrow still ends the process with the
            // original exception.
            File.AppendAllText(path, $"{DateTime.Now:u}  {ex}\n\n");
            throw;
        }
    }
}
