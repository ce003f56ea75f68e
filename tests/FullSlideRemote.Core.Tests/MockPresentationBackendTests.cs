/*
 * The simulator keeps every move inside its ten slides.
 */
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Tests;

public sealed class MockPresentationBackendTests
{
    [Fact]
    public async Task MovesStayWithinTheSlides()
    {
        var backend = new MockPresentationBackend();

        // Going back from the first slide stays on slide 1, and an action can be given as a plain
        // string.
        var before = await backend.ExecuteAsync("anterior", CancellationToken.None);
        // Asking for slide 15 clamps to the last slide, 10.
        var far = await backend.ExecuteAsync(new RemoteActionRequest("ir_slide", 15), CancellationToken.None);
        // Case and surrounding spaces are ignored; moving past the last slide still reports Ok,
        // with a message saying the last slide is selected.
        var past = await backend.ExecuteAsync(" Proximo ", CancellationToken.None);
        // Slide 0 clamps up to slide 1.
        var low = await backend.ExecuteAsync(new RemoteActionRequest("ir_slide", 0), CancellationToken.None);
        // ir_slide with no number is answered with a message asking for one.
        var missing = await backend.ExecuteAsync(new RemoteActionRequest("ir_slide"), CancellationToken.None);

        Assert.Equal(1, before.State.CurrentIndex);
        Assert.Equal(10, far.State.CurrentIndex);
        Assert.Equal((true, 10, "Ultimo slide selecionado."), (past.Ok, past.State.CurrentIndex, past.Message));
        Assert.Equal(1, low.State.CurrentIndex);
        Assert.Equal("Informe o numero do slide.", missing.Message);
    }

    [Fact]
    public async Task StartBlackScreenAndStopChangeTheState()
    {
        var backend = new MockPresentationBackend();

        // iniciar starts the show, tela_preta blacks the screen and encerrar stops it.
        var started = await backend.ExecuteAsync("iniciar", CancellationToken.None);
        var black = await backend.ExecuteAsync("tela_preta", CancellationToken.None);
        var stopped = await backend.ExecuteAsync("encerrar", CancellationToken.None);
        var unknown = await backend.ExecuteAsync("voar", CancellationToken.None);

        Assert.True(started.State.Running);
        Assert.True(black.State.BlackScreen);
        // Turning the screen black yields a new preview token.
        Assert.NotEqual(started.State.PreviewToken, black.State.PreviewToken);
        // Stopping clears both Running and BlackScreen.
        Assert.False(stopped.State.Running || stopped.State.BlackScreen);
        // An unknown action comes back with Ok false instead of throwing.
        Assert.False(unknown.Ok);
    }
}
