/*
 * The PowerPoint backend's jobs, run unchanged on the PowerPoint stand-in (stubs/PowerPoint) over
 * decks written for each test.
 */
using System.Net.Http.Json;
using FullSlideRemote.Core.PowerPoint;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;

namespace FullSlideRemote.Core.Tests;

public sealed class PowerPointPresentationBackendTests
{
    private const string AgendaNotes = "  Abrir com a agenda.  \nCumprimentar.";

    private readonly string _folder = PptxDecks.NewFolder();
    private readonly PowerPointPresentationBackend _backend = new();

    public PowerPointPresentationBackendTests()
    {
        PptxDecks.Open(
            PptxDecks.Write(_folder, "Treino.pptx", null, "Segundo"),
            PptxDecks.Write(_folder, "Agenda.pptx", AgendaNotes, null, "Fechar"));
    }

    private Task<RemoteCommandResult> RunAsync(string actionId, int? slide = null)
        => _backend.ExecuteAsync(new RemoteActionRequest(actionId, slide), CancellationToken.None);

    [Fact]
    public async Task StartOverHttpShowsSlideOneWithNotesAndItsPreview()
    {
        Assert.True(_backend.BindTarget("Agenda.pptx"));
        await using var running = await RunningServer.StartAsync(_backend);
        await running.PairAsync();

        var start = await (await running.Http.PostAsync("/api/action/iniciar", null)).Content.ReadFromJsonAsync<RemoteCommandResult>();
        var next = await (await running.Http.PostAsync("/api/action/proximo", null)).Content.ReadFromJsonAsync<RemoteCommandResult>();
        var preview = await running.Http.GetByteArrayAsync("/api/preview/current");

        Assert.Equal((true, 1, 3), (start!.State.Running, start.State.CurrentIndex, start.State.TotalCount));
        Assert.Equal("Abrir com a agenda." + Environment.NewLine + "Cumprimentar.", start.State.SpeakerNotes);
        Assert.Equal((2, ""), (next!.State.CurrentIndex, next.State.SpeakerNotes));
        Assert.True(LightweightPreviewRenderer.IsWebp(preview));
    }

    [Fact]
    public async Task TargetsListRunningShowFirstAndBindMatchesListedNamesOnly()
    {
        Assert.Equal(["Agenda.pptx", "Treino.pptx"], _backend.ListTargets().Select(target => target.Id));

        Assert.False(_backend.BindTarget("Outro.pptx"));
        Assert.True(_backend.BindTarget("  treino.PPTX "));
        await RunAsync("iniciar");

        var first = _backend.ListTargets()[0];
        Assert.Equal(("Treino.pptx", true, _folder), (first.Id, first.SlideShowActive, first.Location));
    }

    [Fact]
    public async Task NavigationStaysWithinTheDeck()
    {
        Assert.Equal("Inicie o slideshow do PowerPoint primeiro.", (await RunAsync("proximo")).Message);
        await RunAsync("iniciar");

        Assert.Equal(3, (await RunAsync("ir_slide", 40)).State.CurrentIndex);
        Assert.Equal(3, (await RunAsync("proximo")).State.CurrentIndex);
        Assert.Equal(2, (await RunAsync("anterior")).State.CurrentIndex);
        Assert.Equal(1, (await RunAsync("ir_slide", 0)).State.CurrentIndex);
        Assert.Equal(3, (await RunAsync("ultimo")).State.CurrentIndex);
        Assert.Equal(1, (await RunAsync("primeiro")).State.CurrentIndex);
        Assert.Equal("Informe o numero do slide.", (await RunAsync("ir_slide")).Message);
        Assert.False((await RunAsync("voar")).Ok);
    }

    [Fact]
    public async Task BlackScreenTogglesMediaNeedsAMediaSlideAndStopEndsTheShow()
    {
        await RunAsync("iniciar");

        var black = await RunAsync("tela_preta");
        var shown = await RunAsync("tela_preta");
        var media = await RunAsync("pausar_retomar_midia");
        var stopped = await RunAsync("encerrar");

        Assert.Equal((true, "PowerPoint com tela preta ativa."), (black.State.BlackScreen, black.State.StatusText));
        Assert.False(shown.State.BlackScreen);
        Assert.Equal("PowerPoint nao encontrou uma midia ativa para pausar/retomar.", media.Message);
        Assert.False(stopped.State.Running);
        Assert.DoesNotContain(_backend.ListTargets(), target => target.SlideShowActive);
    }

    [Fact]
    public async Task PreviewIsWebpAndARepeatComesFromTheCaches()
    {
        await RunAsync("iniciar");
        var first = await _backend.GetPreviewAsync(PreviewSlot.Current, 480, CancellationToken.None);
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            // With no temporary folder the slide export fails, so only a cache can answer.
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(_folder, "sem-pasta"));
            var fromMemory = await _backend.GetPreviewAsync(PreviewSlot.Current, 480, CancellationToken.None);
            Assert.True(_backend.BindTarget("Agenda.pptx"));
            var fromDisk = await _backend.GetPreviewAsync(PreviewSlot.Current, 480, CancellationToken.None);
            var notCached = await _backend.GetPreviewAsync(PreviewSlot.Next, 480, CancellationToken.None);

            Assert.True(LightweightPreviewRenderer.IsWebp(first));
            Assert.Equal(first, fromMemory);
            Assert.Equal(first, fromDisk);
            Assert.NotEqual(first, notCached);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }
    }

    [Fact]
    public async Task OutputMonitorBoundsReachTheShowSettingsOnStart()
    {
        _backend.SetOutputMonitorBounds(1, 1920, 0, 1280, 720);
        await RunAsync("iniciar");

        var application = (global::PowerPoint.Application)ComRuntime.GetActiveObject("PowerPoint.Application")!;
        var settings = application.SlideShowWindows.Item(1).Presentation.SlideShowSettings;
        Assert.Equal((1, false), (settings.ShowType, settings.ShowPresenterView));
        Assert.Equal((1920f, 0f, 1280f, 720f, 2), (settings.Left, settings.Top, settings.Width, settings.Height, settings.Screen));
    }

    [Fact]
    public async Task NoOpenFileGivesADisconnectedState()
    {
        PptxDecks.Open();

        var state = await _backend.GetStateAsync(CancellationToken.None);
        var start = await RunAsync("iniciar");

        Assert.Equal("disconnected", state.ConnectionState);
        Assert.Equal((false, "Nenhuma apresentacao do PowerPoint encontrada."), (start.Ok, start.Message));
    }
}
