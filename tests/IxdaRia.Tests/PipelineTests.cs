using IxdaRia.Audio.Pipeline;
using IxdaRia.DSP.Effects;

namespace IxdaRia.Tests;

public class PipelineTests
{
    [Fact]
    public void Captured_audio_runs_through_the_DSP_chain_into_a_capture_buffer_that_never_ends()
    {
        using var pipeline = new ProcessPipeline(7, "player", TestSupport.Format);
        var capture = new FakeCapture();
        pipeline.Start(capture);
        pipeline.SwapParametersCleanly(() => pipeline.DspChain.Get<GainController>()!.GainDb = -6.02f);
        pipeline.DspChain.ResetAll();

        capture.Feed(DspTests.Sine(1000, 0.5f, 4800));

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

        pipeline.Stop();
        Assert.Null(failed);

        capture.Fail(new IOException("device lost"));
        Assert.Equal("player", failed);
    }
}
