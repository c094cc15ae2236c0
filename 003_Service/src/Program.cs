using LorvoVio.Service;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "LorvoVioService");
builder.Services.AddHostedService<PipeWorker>();
builder.Build().Run();
