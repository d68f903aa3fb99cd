/*
 * Tests the control panel's view model over a real pipe round trip. The view model's client sends
 * commands to the pipe server, and the server's MessageReceived handler passes each message to the
 * harness's command handler and replies with its response. InitializeAsync wires that handler,
 * starts the server, connects and loads the view model, in that order. Each test then checks the
 * result in the view model and in the harness's audio pipeline.
 */
using IxdaRia.Core.IPC;
using IxdaRia.DSP.Filters;
using IxdaRia.Service.IPC;
using IxdaRia.UI.Services;
using IxdaRia.UI.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxdaRia.Tests;

/// <summary>The control panel's view model against the real pipe server and command handler.</summary>
[Collection("pipe")]
public class ControlPanelTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own harness and starts
    /// from fresh service state.
    /// </summary>
    private readonly ServiceHarness _service = new();
    private readonly PipeServer _server = new(NullLogger<PipeServer>.Instance);
    /// <summary>
    /// Cancelled in DisposeAsync to end the server loop that InitializeAsync started.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly ServiceClient _client = new();
    private MainViewModel _viewModel = null!;

    public async Task InitializeAsync()
    {
        // Subscribed before StartAsync so that the first message already has a handler.
        _server.MessageReceived += (_, args) => args.Reply(_service.Handler.Handle(args.Message));
        // Not awaited, because the server keeps running until _stop is cancelled and awaiting it
        // would never let setup finish.
        _ = _server.StartAsync(_stop.Token);
        Assert.True(await _client.ConnectAsync());
        _viewModel = new MainViewModel(_client);
        await _viewModel.LoadAsync();
    }

    public Task DisposeAsync()
    {
        // The view model is cleaned up first, then the server loop is stopped and disposed, and
        // the harness that owns the audio pipeline goes last.
        _viewModel.Cleanup();
        _stop.Cancel();
        _server.Dispose();
        _service.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ToggleBypass_sets_bypass_in_the_service()
    {
        // Created first so the test can check that the bypass also reaches a pipeline that already
        // exists.
        var pipeline = _service.Pipeline.GetOrCreatePipeline(4242, "player");

        await _viewModel.ToggleBypassCommand.ExecuteAsync(null);

        Assert.True(_viewModel.IsBypassed);
        Assert.True(pipeline.IsBypassed);
    }

    [Fact]
    public async Task SelectPreset_for_a_selected_program_gives_its_pipeline_the_preset_bands()
    {
        var music = _viewModel.Presets.Single(p => p.Name == "Music");
        // The test process's id, which TestSupport lists as playing on both test endpoints;
        // GetPipeline below expects a pipeline for it after the command.
        _viewModel.SelectedProgramId = (uint)Environment.ProcessId;

        await _viewModel.SelectPresetCommand.ExecuteAsync(music.Id);

        var bands = _service.Pipeline.GetPipeline((uint)Environment.ProcessId)!.DspChain.Get<CascadingEqualizer>()!.CurrentBands;
        Assert.Equal(music.Bands.Select(b => b.Gain), bands.Select(b => b.Gain));
        Assert.Equal("Music", _viewModel.ActivePresetName);
    }

    [Fact]
    public async Task LoadAsync_names_the_preset_the_service_runs()
    {
        // Sent straight to the handler, not over the pipe, so the view model learns of the change
        // only through the reload.
        Assert.True(_service.Send(IpcCommand.SetPreset, _viewModel.Presets.Single(p => p.Name == "Gaming").Id).Success);

        await _viewModel.LoadAsync();

        Assert.Equal("Gaming", _viewModel.ActivePresetName);
    }
}
