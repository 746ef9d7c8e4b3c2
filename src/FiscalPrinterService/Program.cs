using FiscalPrinterService;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // The device settings come from config.json beside the executable. Command-line
        // arguments (e.g. --SerialPort=COM4) override them.
        builder.Configuration.AddJsonFile("config.json", optional: false).AddCommandLine(args);

        // One instance for the whole process: it owns the serial port.
        builder.Services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            return new FiscalService(
                config["SerialPort"]!,
                config.GetValue<int>("BaudRate"),
                config.GetValue("VatPayer", true),
                config.GetValue("OperatorCode", 1),
                config["OperatorPassword"] ?? "000000",
                config.GetValue("TillNumber", 1));
        });
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c => c.SchemaFilter<FiscalSwaggerExamplesFilter>());

        var app = builder.Build();

        // Swagger UI always on - it's a local service.
        app.UseSwagger();
        app.UseSwaggerUI();

        app.MapControllers();
        app.Run();
    }
}
