/*
 * Starts the real AudioProcessingWorker in a generic host, pings it over the pipe, then stops the
 * host and requires the worker's ExecuteTask to have run to completion, neither faulted nor
 * cancelled. It shares the pipe collection so that it never runs alongside the control panel
 * tests.
 */
using IxdaRia.Core.IPC;
using IxdaRia.Service;
using IxdaRia.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxdaRia.Tests;

[Collection("pipe")]
public class ServiceStartTests
{
    [Fact]
    public async Task Hosted_worker_answers_Ping_on_the_pipe_and_stops_cleanly()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddHostedService<AudioProcessingWorker>();
        using var host = builder.Build();
        await host.StartAsync();

        using (var client = new ServiceClient())
        {
            // Allows the worker up to ten seconds to open the pipe.
            Assert.True(await client.ConnectAsync(10000));
            var pong = await client.SendAsync(IpcCommand.Ping);
            Assert.True(pong?.Success);
        }

        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var worker = host.Services.GetServices<IHostedService>().OfType<AudioProcessingWorker>().Single();
        Assert.True(worker.ExecuteTask!.IsCompletedSuccessfully);
    }
}
