/*
 * Tests per-process pipelines and the AudioPipeline that holds them. A FakeCapture stands in for
 * process capture: it feeds float samples through the DSP chain into the capture buffer, or raises
 * the stop events that drive failure handling. Other tests call GetOrCreatePipeline from parallel
 * tasks, and invoke AudioPipeline's private playback-stopped handler by reflection to act out an
 * output device failure.
 */
using System.Reflection;
using IxdaRia.Audio.Pipeline;
using IxdaRia.DSP.Effects;
using NAudio.Wave;

namespace IxdaRia.Tests;

public class PipelineTests
{
    [Fact]
    public void Captured_audio_runs_through_the_DSP_chain_into_a_capture_buffer_that_never_ends()
    {
        using var pipeline = new ProcessPipeline(7, "player", TestSupport.Format);
        var capture = new FakeCapture();
        pipeline.Start(capture);
        // The gain goes through SwapParametersCleanly and ResetAll then resets every processor, so
        // the fed samples meet -6.02 dB, half amplitude, from the first frame.
        pipeline.SwapParametersCleanly(() => pipeline.DspChain.Get<GainController>()!.GainDb = -6.02f);
        pipeline.DspChain.ResetAll();

        // 4800 frames are 9600 floats, exactly what the first read asks for.
        capture.Feed(DspTests.Sine(1000, 0.5f, 4800));

        // A 0.5 peak halved by -6.02 dB gives 0.25.
        Assert.Equal(0.25f, TestSupport.ReadOutput(pipeline, 9600).Max(), 0.01f);
        Assert.All(TestSupport.ReadOutput(pipeline, 64), s => Assert.Equal(0f, s)); // silence once drained, never an end
    }

    [Fact]
    public void A_capture_that_stops_with_an_error_raises_PipelineFailed_and_a_clean_stop_does_not()
    {
        using var pipeline = new ProcessPipeline(7, "player", TestSupport.Format);
        var capture = new FakeCapture();
        string? failed = null;
        pipeline.PipelineFailed += (_, name) => failed = name;
        pipeline.Start(capture);

        // A clean stop must leave PipelineFailed unraised.
        pipeline.Stop();
        Assert.Null(failed);

        // RecordingStopped now carries an exception, and the event passes the pipeline's process
        // name.
        capture.Fail(new IOException("device lost"));
        Assert.Equal("player", failed);
    }

    [Fact]
    public void Sessions_of_one_process_reported_at_once_create_its_pipeline_once()
    {
        using var audio = new AudioPipeline();
        // Each new pipeline's capture fails here with a SUBPIPELINE_FAIL error, so counting those
        // errors counts creations: 20 ids must give exactly 20.
        int creations = 0;
        audio.Error += (_, error) => { if (error.StartsWith("SUBPIPELINE_FAIL")) Interlocked.Increment(ref creations); }; // capture fails off Windows
        for (uint pid = 1; pid <= 20; pid++)
        {
            // The barrier releases all four tasks together so that their calls race on the same
            // id.
            using var barrier = new Barrier(4);
            var pipelines = Enumerable.Range(0, 4)
                .Select(_ => Task.Run(() => { barrier.SignalAndWait(); return audio.GetOrCreatePipeline(pid, "player"); }))
                .ToList().Select(t => t.Result).Distinct().ToList();
            Assert.Single(pipelines);
        }
        Assert.Equal(20, creations);
    }

    [Fact]
    public async Task An_output_failure_restarts_the_pipeline_unless_it_is_stopped_meanwhile()
    {
        using var service = new ServiceHarness();
        // OnPlaybackStopped is private, so reflection calls it as the output device would, with an
        // IOException as the stop reason.
        var playbackStopped = typeof(AudioPipeline).GetMethod("OnPlaybackStopped", BindingFlags.Instance | BindingFlags.NonPublic)!;
        void FailOutput() => playbackStopped.Invoke(service.Pipeline, [null, new StoppedEventArgs(new IOException("device lost"))]);
        int starts = 0;
        service.Pipeline.Started += (_, _) => starts++;
        service.StartAudio();

        FailOutput();
        // Two failures in a row must give one restart, which takes starts from 1 (StartAudio) to
        // 2.
        FailOutput();
        // The restart does not happen within the failure call, so the test waits before counting.
        await Task.Delay(1000);
        Assert.Equal(2, starts); // one restart for both failures
        Assert.True(service.Pipeline.IsRunning);

        FailOutput();
        // A Stop that comes before the pending restart must keep the pipeline stopped.
        service.Pipeline.Stop();
        await Task.Delay(1000);
        Assert.False(service.Pipeline.IsRunning);
    }
}
