using IxdaRia.Service;

// The generic host runs AudioProcessingWorker; Run blocks until the host shuts down.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddHostedService<AudioProcessingWorker>();
builder.Build().Run();
