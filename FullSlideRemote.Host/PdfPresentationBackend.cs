/*
 * Plays a PDF as a full-screen presentation and serves page previews, keeping all session state
 * behind one lock. BindTarget checks the file and counts its pages, and the chosen page and
 * monitor feed UpdateWindowLocked. That method renders the page on the calling thread and then
 * hands the image to a window on the UI thread through the dispatcher. ExecuteAsync maps remote
 * action ids to start, stop, move and black-screen handlers, and each reply carries a fresh state
 * snapshot. Previews try an in-memory cache of at most ten entries, then a persistent store, and
 * only then render the page again. Window events lock the same object, so moves and closes started
 * from the keyboard keep the same state as remote commands.
 */
using System.IO;
using System.Windows.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Protocol;
using Media = System.Windows.Media;

namespace FullSlideRemote.Host;

/// <summary>
/// Every public member and every window event handler takes _sync before touching state, so remote
/// requests and UI callbacks never interleave their updates.
/// </summary>
public sealed class PdfPresentationBackend : IPresentationBackend
{
    private readonly object _sync = new();
    /// <summary>
    /// Holds both remote thumbnails and full-screen page images. Keys compare case-insensitively,
    /// so a path that differs only in letter case finds the same entry.
    /// </summary>
    private readonly Dictionary<string, byte[]> _previewCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dispatcher _dispatcher;

    private PdfPresentationWindow? _window;
    private string _pdfPath = string.Empty;
    private int _totalCount;
    /// <summary>
    /// The page is 1-based and is always clamped to 1.._totalCount, or to 1 when the count is 0.
    /// </summary>
    private int _currentIndex = 1;
    private bool _running;
    private bool _blackScreen;
    private DateTimeOffset? _sessionStartedAt;
    private DateTimeOffset _pageStartedAt = DateTimeOffset.UtcNow;
    private string _monitorDeviceName = string.Empty;
    /// <summary>
    /// Set while the backend itself closes the window, so the window's Closed handler only drops
    /// its reference and does not reset the session a second time.
    /// </summary>
    private bool _suppressWindowClosedReset;

    public PdfPresentationBackend(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public string SourceType => "pdf";

    public bool HasTarget
    {
        get
        {
            lock (_sync)
            {
                return !string.IsNullOrWhiteSpace(_pdfPath);
            }
        }
    }

    public string CurrentTargetName
    {
        get
        {
            lock (_sync)
            {
                return string.IsNullOrWhiteSpace(_pdfPath) ? string.Empty : Path.GetFileName(_pdfPath);
            }
        }
    }

    public bool BindTarget(string pdfPath, out string message)
    {
        lock (_sync)
        {
            // A null or padded path is trimmed first, so the three checks below and the stored
            // value all use the same string.
            var normalizedPath = (pdfPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                message = "Selecione um arquivo PDF.";
                return false;
            }

            if (!File.Exists(normalizedPath))
            {
                message = "O PDF selecionado nao foi encontrado.";
                return false;
            }

            if (!string.Equals(Path.GetExtension(normalizedPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                message = "Selecione um arquivo PDF valido.";
                return false;
            }

            try
            {
                // The page count is read before any field changes, so a file that fails to open
                // keeps the earlier PDF and session fully intact.
                _totalCount = LoadPageCount(normalizedPath);
                _pdfPath = normalizedPath;
                _currentIndex = 1;
                _running = false;
                _blackScreen = false;
                _sessionStartedAt = null;
                _pageStartedAt = DateTimeOffset.UtcNow;
                // A new file starts from page 1 with no session, no cached images and no open
                // window.
                ClearPreviewCacheLocked();
                CloseWindowLocked();
                message = "PDF pronto para uso: " + Path.GetFileName(normalizedPath);
                return true;
            }
            catch (Exception ex)
            {
                message = "Falha ao abrir o PDF: " + ex.Message;
                return false;
            }
        }
    }

    public void SetOutputMonitor(string deviceName)
    {
        lock (_sync)
        {
            _monitorDeviceName = deviceName ?? string.Empty;
            // When no session is running, only the name is stored, and the next Start uses it.
            if (!_running)
            {
                return;
            }

            try
            {
                // Re-renders the current page at the new monitor's size and moves the window
                // there. Any failure ends the session instead of leaving a half-open window.
                UpdateWindowLocked(CancellationToken.None);
            }
            catch
            {
                _running = false;
                _blackScreen = false;
                _sessionStartedAt = null;
                CloseWindowLocked();
            }
        }
    }

    public Task<PresentationState> GetStateAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(BuildStateLocked());
        }
    }

    public Task<RemoteCommandResult> ExecuteAsync(string actionId, CancellationToken cancellationToken)
    {
        return ExecuteAsync(new RemoteActionRequest(actionId), cancellationToken);
    }

    public Task<RemoteCommandResult> ExecuteAsync(RemoteActionRequest request, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Action ids are trimmed and lower-cased, so " Proximo " and "proximo" both select the
            // next page.
            var normalizedAction = (request.ActionId ?? string.Empty).Trim().ToLowerInvariant();
            // Operator cues are answered before the file check, so they still succeed when no PDF
            // is bound.
            if (IsOperatorCue(normalizedAction))
            {
                return Task.FromResult(new RemoteCommandResult(
                    true,
                    BuildOperatorCueMessage(request),
                    BuildStateLocked()));
            }

            if (!EnsureTargetAvailableLocked(out var availabilityState))
            {
                return Task.FromResult(new RemoteCommandResult(false, availabilityState.StatusText, availabilityState));
            }

            try
            {
                // Media and volume actions return a fixed text and report success without any
                // effect. Every unknown id maps to an empty string, which the check below turns
                // into a failure.
                var message = normalizedAction switch
                {
                    "iniciar" => StartLocked(cancellationToken),
                    "encerrar" => StopLocked(),
                    "proximo" => MoveToLocked(_currentIndex + 1),
                    "anterior" => MoveToLocked(_currentIndex - 1),
                    "primeiro" => MoveToLocked(1),
                    "ultimo" => MoveToLocked(_totalCount),
                    "ir_slide" => MoveToRequestedPageLocked(request.SlideNumber),
                    "tela_preta" => ToggleBlackScreenLocked(cancellationToken),
                    "pausar_retomar_midia" => "Pausar/retomar midia nao se aplica ao backend PDF.",
                    "volume_mute" => "Controle de volume nao se aplica ao backend PDF.",
                    _ => string.Empty
                };

                // Only the default branch yields an empty message. A missing slide number for
                // "ir_slide" gives a prompt text instead, so no page change happens.
                if (string.IsNullOrWhiteSpace(message))
                {
                    return Task.FromResult(new RemoteCommandResult(false, "Acao nao suportada: " + request.ActionId, BuildStateLocked()));
                }

                return Task.FromResult(new RemoteCommandResult(true, message, BuildStateLocked()));
            }
            catch (Exception ex)
            {
                var errorState = BuildDisconnectedState("Falha ao controlar o PDF: " + ex.Message);
                return Task.FromResult(new RemoteCommandResult(false, errorState.StatusText, errorState));
            }
        }
    }

    public Task<byte[]> GetPreviewAsync(PreviewSlot slot, int targetWidth, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (!EnsureTargetAvailableLocked(out _))
            {
                return Task.FromResult(BuildPlaceholderPreview(slot, "Nenhum PDF selecionado", targetWidth));
            }

            // Every slot other than Current shows the page after the current one.
            var pageIndex = slot switch
            {
                PreviewSlot.Current => _currentIndex,
                PreviewSlot.Next => _currentIndex + 1,
                _ => _currentIndex + 1
            };

            // For example, Next on page 12 of 12 asks for page 13, so it gets a placeholder
            // instead of a render.
            if (pageIndex < 1 || pageIndex > _totalCount)
            {
                return Task.FromResult(BuildPlaceholderPreview(slot, "Sem proxima pagina", targetWidth));
            }

            try
            {
                // The requested width is held to 320..1600 before the renderer normalises it
                // again.
                return Task.FromResult(GetOrRenderPreviewLocked(pageIndex, Math.Clamp(targetWidth, 320, 1600), cancellationToken));
            }
            catch (Exception ex)
            {
                // Render failures are shown as a placeholder image carrying the exception text, so
                // callers always receive image bytes.
                return Task.FromResult(BuildPlaceholderPreview(slot, ex.Message, targetWidth));
            }
        }
    }

    public Task<byte[]> GetPreviewAsync(int presentationIndex, int targetWidth, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (!EnsureTargetAvailableLocked(out _))
            {
                return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, "Nenhum PDF selecionado", targetWidth));
            }

            // An out-of-range index is pulled to the nearest page. In a 12-page file, 0 becomes 1
            // and 99 becomes 12.
            var normalizedIndex = Math.Clamp(presentationIndex, 1, Math.Max(1, _totalCount));
            try
            {
                return Task.FromResult(GetOrRenderPreviewLocked(normalizedIndex, Math.Clamp(targetWidth, 320, 1600), cancellationToken));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BuildPlaceholderPreview(PreviewSlot.Current, ex.Message, targetWidth));
            }
        }
    }

    private string StartLocked(CancellationToken cancellationToken)
    {
        _running = true;
        _blackScreen = false;
        // ??= keeps the first start time, so a Start during a running session resets only the page
        // timer.
        _sessionStartedAt ??= DateTimeOffset.UtcNow;
        _pageStartedAt = DateTimeOffset.UtcNow;
        try
        {
            UpdateWindowLocked(cancellationToken);
        }
        catch
        {
            // A page or monitor that fails ends the session, so the state never reports a
            // running show with no window.
            _running = false;
            _sessionStartedAt = null;
            CloseWindowLocked();
            throw;
        }

        return $"Apresentacao PDF iniciada na pagina {_currentIndex}.";
    }

    private string StopLocked()
    {
        _running = false;
        _blackScreen = false;
        _sessionStartedAt = null;
        CloseWindowLocked();
        return "Apresentacao PDF encerrada.";
    }

    private string MoveToLocked(int pageIndex)
    {
        // Clamping turns moves past either end into no-ops. For "proximo" on page 12 of 12, 13
        // clamps to 12, and the page timer keeps counting.
        var normalized = Math.Clamp(pageIndex, 1, Math.Max(1, _totalCount));
        if (_currentIndex != normalized)
        {
            _currentIndex = normalized;
            _pageStartedAt = DateTimeOffset.UtcNow;
        }

        if (_running)
        {
            // While stopped, a move only changes the index, and the next Start shows that page.
            UpdateWindowLocked(CancellationToken.None);
        }

        return $"Pagina {_currentIndex} selecionada.";
    }

    private string MoveToRequestedPageLocked(int? pageNumber)
    {
        if (pageNumber is null)
        {
            return "Informe o numero da pagina.";
        }

        return MoveToLocked(pageNumber.Value);
    }

    private string ToggleBlackScreenLocked(CancellationToken cancellationToken)
    {
        // The flag flips even while stopped, but StartLocked clears it, so a blackout chosen
        // before Start does not carry over.
        _blackScreen = !_blackScreen;
        if (_running)
        {
            UpdateWindowLocked(cancellationToken);
        }

        return _blackScreen ? "Tela preta ativada." : "Tela preta desativada.";
    }

    private PresentationState BuildStateLocked()
    {
        if (!EnsureTargetAvailableLocked(out var availabilityState))
        {
            return availabilityState;
        }

        var now = DateTimeOffset.UtcNow;
        // Both timers read 0 while stopped. Math.Max guards against negative values if the clock
        // moves backwards.
        var sessionElapsedSeconds = _running && _sessionStartedAt is not null
            ? Math.Max(0, (int)(now - _sessionStartedAt.Value).TotalSeconds)
            : 0;
        var slideElapsedSeconds = _running
            ? Math.Max(0, (int)(now - _pageStartedAt).TotalSeconds)
            : 0;

        return new PresentationState(
            SourceType,
            "PDF",
            Path.GetFileName(_pdfPath),
            CurrentIndex: _currentIndex,
            TotalCount: _totalCount,
            Running: _running,
            BlackScreen: _blackScreen,
            StatusText: _running
                ? (_blackScreen ? "PDF em apresentacao com tela preta." : "PDF em apresentacao interna.")
                : "PDF pronto para apresentar.",
            ConnectionState: "ready",
            SessionElapsedSeconds: sessionElapsedSeconds,
            SlideElapsedSeconds: slideElapsedSeconds,
            PreviewToken: $"{SourceType}:{_pdfPath}:{_currentIndex}:{_totalCount}:{_running}:{_blackScreen}",
            AvailableCommands: ActionIds.InitialCommands,
            UpdatedAt: now);
    }

    private PresentationState BuildDisconnectedState(string status)
    {
        return new PresentationState(
            SourceType,
            "PDF",
            string.IsNullOrWhiteSpace(_pdfPath) ? "Nenhum PDF selecionado" : Path.GetFileName(_pdfPath),
            CurrentIndex: 0,
            TotalCount: _totalCount,
            Running: false,
            BlackScreen: false,
            StatusText: status,
            ConnectionState: "disconnected",
            SessionElapsedSeconds: 0,
            SlideElapsedSeconds: 0,
            PreviewToken: $"{SourceType}:disconnected:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
            AvailableCommands: ActionIds.InitialCommands,
            UpdatedAt: DateTimeOffset.UtcNow);
    }

    private bool EnsureTargetAvailableLocked(out PresentationState state)
    {
        if (string.IsNullOrWhiteSpace(_pdfPath))
        {
            state = BuildDisconnectedState("Selecione um PDF primeiro.");
            return false;
        }

        // The path is kept when the file disappears, so HasTarget stays true. The session is
        // stopped and the window closed before the disconnected state is returned.
        if (!File.Exists(_pdfPath))
        {
            _running = false;
            _sessionStartedAt = null;
            CloseWindowLocked();
            state = BuildDisconnectedState("O PDF selecionado nao esta mais disponivel.");
            return false;
        }

        // Callers read the state only when this returns false, so the success path returns no
        // state.
        state = null!;
        return true;
    }

    private void UpdateWindowLocked(CancellationToken cancellationToken)
    {
        var monitor = ResolveMonitorLocked();
        // Rendering happens here, on the caller's thread and under the lock, so the UI thread only
        // receives ready bytes.
        var pageBytes = GetOrRenderPresentationPreviewLocked(_currentIndex, monitor.Width, monitor.Height, cancellationToken);
        // Copied into a local so the UI action uses the blackout value of this call, even if the
        // field changes before the action runs.
        var blackScreen = _blackScreen;

        InvokeOnUiThread(() =>
        {
            // The action may run after the caller released _sync, so it takes the lock again, and
            // a session stopped meanwhile opens no window.
            lock (_sync)
            {
                if (!_running)
                {
                    return;
                }

                try
                {
                    // The window is created on first use and reused afterwards, so repeated
                    // updates only reposition it and swap the image.
                    _window ??= CreateWindow();
                    _window.OpenFullscreen(monitor);
                    _window.SetPageImage(pageBytes, blackScreen);
                }
                catch
                {
                    _running = false;
                    _blackScreen = false;
                    _sessionStartedAt = null;
                    CloseWindowLocked();
                }
            }
        });
    }

    private PdfPresentationWindow CreateWindow()
    {
        var window = new PdfPresentationWindow();
        window.CloseRequested += (_, _) =>
        {
            // A close asked for from the window ends the session the same way StopLocked does.
            lock (_sync)
            {
                _running = false;
                _blackScreen = false;
                _sessionStartedAt = null;
                CloseWindowLocked();
            }
        };
        // Keyboard or mouse navigation in the window goes through MoveToLocked, so clamping and
        // timers follow the same rules as remote commands.
        window.NextRequested += (_, _) =>
        {
            lock (_sync)
            {
                MoveToLocked(_currentIndex + 1);
            }
        };
        window.PreviousRequested += (_, _) =>
        {
            lock (_sync)
            {
                MoveToLocked(_currentIndex - 1);
            }
        };
        window.Closed += (_, _) =>
        {
            lock (_sync)
            {
                // The reference is always cleared. The session fields are reset only when the
                // window was closed by something other than CloseWindowLocked.
                _window = null;
                if (_suppressWindowClosedReset)
                {
                    return;
                }

                _running = false;
                _blackScreen = false;
                _sessionStartedAt = null;
            }
        };
        return window;
    }

    private void CloseWindowLocked()
    {
        if (_window is null)
        {
            return;
        }

        // The field is cleared at once, so a later UpdateWindowLocked builds a new window instead
        // of reusing the one being closed.
        var windowToClose = _window;
        _window = null;
        _suppressWindowClosedReset = true;

        // When already on the UI thread this runs at once, and the Closed handler may take _sync
        // on the same thread. Monitor locks are re-entrant, so this does not block.
        InvokeOnUiThread(() =>
        {
            try
            {
                windowToClose.ClosePresentation();
            }
            finally
            {
                // The flag is cleared even when ClosePresentation throws, so later closes that do
                // not come from the backend still reset the session.
                lock (_sync)
                {
                    _suppressWindowClosedReset = false;
                }
            }
        });
    }

    private MonitorDescriptor ResolveMonitorLocked()
    {
        // When the stored device name does not resolve, a fixed descriptor is used, so a session
        // can still start.
        return MonitorDiscovery.Resolve(_monitorDeviceName)
               ?? new MonitorDescriptor(string.Empty, 0, 0, 1280, 720, true);
    }

    private byte[] GetOrRenderPreviewLocked(int pageIndex, int targetWidth, CancellationToken cancellationToken)
    {
        // Thumbnail keys use height 0 and end with the WebP quality, so they never collide with
        // the full-screen keys, which carry a real height.
        var normalizedWidth = LightweightPreviewRenderer.NormalizePreviewWidth(targetWidth);
        var quality = LightweightPreviewRenderer.WebpQualityForWidth(normalizedWidth);
        var key = BuildCacheKey(_pdfPath, pageIndex, normalizedWidth, 0) + ":webp" + quality;
        if (_previewCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The persistent id is built from the path and the file's last write time, so editing the
        // PDF moves previews to new ids.
        var cacheId = LightweightPreviewRenderer.BuildPresentationCacheId(BuildPresentationIdentity(_pdfPath));
        if (LightweightPreviewRenderer.TryReadPersistent(cacheId, pageIndex, normalizedWidth, out var persisted))
        {
            CachePreviewLocked(key, persisted);
            return persisted;
        }

        // The page is rendered as JPEG and then converted. The converted bytes are stored in
        // memory and in the persistent store.
        var rendered = LightweightPreviewRenderer.ToWebp(RenderPdfPage(_pdfPath, pageIndex, normalizedWidth, 0), normalizedWidth);
        CachePreviewLocked(key, rendered);
        LightweightPreviewRenderer.WritePersistent(cacheId, pageIndex, normalizedWidth, rendered);
        return rendered;
    }

    private byte[] GetOrRenderPresentationPreviewLocked(int pageIndex, int targetWidth, int targetHeight, CancellationToken cancellationToken)
    {
        // Full-screen images are held to 640..2200 wide and 360..2200 high. They are cached only
        // in memory and never persisted.
        var normalizedWidth = Math.Clamp(targetWidth, 640, 2200);
        var normalizedHeight = Math.Clamp(targetHeight, 360, 2200);
        var key = BuildCacheKey(_pdfPath, pageIndex, normalizedWidth, normalizedHeight);
        if (_previewCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var rendered = RenderPdfPage(_pdfPath, pageIndex, normalizedWidth, normalizedHeight);
        CachePreviewLocked(key, rendered);
        return rendered;
    }

    private static int LoadPageCount(string pdfPath)
    {
        using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1d));
        return reader.GetPageCount();
    }

    private static byte[] RenderPdfPage(string pdfPath, int pageIndex, int targetWidth, int targetHeight)
    {
        Exception? lastError = null;
        // Each failed attempt retries at a smaller size. A 1600-pixel request tries widths 1600,
        // 1312, 1056 and 800, and a height of 0 stays 0 so only the width limits the size.
        foreach (var scale in new[] { 1.0d, 0.82d, 0.66d, 0.50d })
        {
            try
            {
                var scaledTargetWidth = Math.Max(240, (int)Math.Round(targetWidth * scale));
                var scaledTargetHeight = targetHeight <= 0
                    ? 0
                    : Math.Max(180, (int)Math.Round(targetHeight * scale));
                return RenderPdfPageCore(
                    pdfPath,
                    pageIndex,
                    scaledTargetWidth,
                    scaledTargetHeight);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // After four failures the error from the smallest attempt is thrown.
        throw lastError ?? new InvalidOperationException("Nao foi possivel renderizar a pagina do PDF.");
    }

    private static byte[] RenderPdfPageCore(string pdfPath, int pageIndex, int targetWidth, int targetHeight)
    {
        // Callers count pages from 1, while the reader counts from 0.
        var safePageIndex = Math.Max(0, pageIndex - 1);
        var width = Math.Clamp(targetWidth, 240, 2200);
        var height = targetHeight > 0 ? Math.Clamp(targetHeight, 180, 2200) : 0;

        // The first reader opens the page at scale 1 only to read its size. The second reader
        // renders it at the computed size.
        using var initialReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1d));
        using var metadataPage = initialReader.GetPageReader(safePageIndex);

        var sourceWidth = Math.Max(1, metadataPage.GetPageWidth());
        var sourceHeight = Math.Max(1, metadataPage.GetPageHeight());
        // The size used for the real render is worked out from this natural page size.
        var (renderWidth, renderHeight) = CalculateRenderDimensions(sourceWidth, sourceHeight, width, height);

        using var reader = DocLib.Instance.GetDocReader(pdfPath, BuildPageDimensions(renderWidth, renderHeight));
        using var page = reader.GetPageReader(safePageIndex);

        var rawBytes = page.GetImage();
        // The bitmap size is read back from the rendered page, not taken from the request, and the
        // byte check below uses these values.
        var actualWidth = Math.Max(1, page.GetPageWidth());
        var actualHeight = Math.Max(1, page.GetPageHeight());
        // Each pixel takes four bytes in BGRA order, so a row is width times 4 bytes.
        var stride = actualWidth * 4;
        var requiredLength = stride * actualHeight;
        if (rawBytes.Length < requiredLength)
        {
            throw new InvalidDataException("A imagem renderizada do PDF retornou menos bytes do que o esperado.");
        }

        var flattenedBytes = FlattenPdfBitmap(rawBytes);
        var bitmap = Media.Imaging.BitmapSource.Create(
            actualWidth,
            actualHeight,
            96,
            96,
            Media.PixelFormats.Bgra32,
            null,
            flattenedBytes,
            stride);

        var encoder = new Media.Imaging.JpegBitmapEncoder
        {
            QualityLevel = renderWidth <= 640 ? 58 : 72
        };
        encoder.Frames.Add(Media.Imaging.BitmapFrame.Create(bitmap));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static (int Width, int Height) CalculateRenderDimensions(int pageWidth, int pageHeight, int targetWidth, int targetHeight)
    {
        var safePageWidth = Math.Max(1, pageWidth);
        var safePageHeight = Math.Max(1, pageHeight);
        var safeTargetWidth = Math.Clamp(targetWidth, 240, 2200);
        // A height of 0 becomes int.MaxValue, so only the width limits the scale.
        var safeTargetHeight = targetHeight > 0 ? Math.Clamp(targetHeight, 180, 2200) : int.MaxValue;

        var widthScale = safeTargetWidth / (double)safePageWidth;
        var heightScale = safeTargetHeight / (double)safePageHeight;
        // Taking the smaller scale fits the page inside the target box while keeping its aspect
        // ratio.
        var combinedScale = Math.Min(widthScale, heightScale);

        const double maxPixels = 3_200_000d;
        // Caps the output near 3.2 million pixels. For a 612x792 page with a target width of 800
        // and no height, the scales are 1.307 for width and about 2.569 for the budget, so the
        // result is 800x1035.
        var pixelBudgetScale = Math.Sqrt(maxPixels / (safePageWidth * safePageHeight));
        combinedScale = Math.Min(combinedScale, pixelBudgetScale);

        // If the budget scale cannot be used, the plain fit scale is taken instead.
        if (double.IsNaN(combinedScale) || double.IsInfinity(combinedScale) || combinedScale <= 0)
        {
            combinedScale = Math.Min(widthScale, heightScale);
        }

        var renderWidth = Math.Max(1, (int)Math.Round(safePageWidth * combinedScale));
        var renderHeight = Math.Max(1, (int)Math.Round(safePageHeight * combinedScale));
        return (renderWidth, renderHeight);
    }

    private static PageDimensions BuildPageDimensions(int width, int height)
    {
        var safeWidth = Math.Max(1, width);
        var safeHeight = Math.Max(1, height);

        // The smaller side always goes first and the larger second, whatever the page orientation.
        // That is why the render code reads the real size back from the page.
        return safeWidth > safeHeight
            ? new PageDimensions(safeHeight, safeWidth)
            : new PageDimensions(safeWidth, safeHeight);
    }

    // Composite transparent pixels onto white.
    private static byte[] FlattenPdfBitmap(byte[] rawBytes)
    {
        // A buffer shorter than one pixel is returned unchanged.
        if (rawBytes.Length < 4)
        {
            return rawBytes;
        }

        var result = new byte[rawBytes.Length];
        // Bytes left over past the last whole pixel stay zero in the result.
        for (var offset = 0; offset <= rawBytes.Length - 4; offset += 4)
        {
            var b = rawBytes[offset];
            var g = rawBytes[offset + 1];
            var r = rawBytes[offset + 2];
            var a = rawBytes[offset + 3];
            if (a == 255)
            {
                result[offset] = b;
                result[offset + 1] = g;
                result[offset + 2] = r;
                result[offset + 3] = 255;
                continue;
            }

            // For a black pixel with alpha 128, each channel becomes 0 × 0.502 + 255 × 0.498 =
            // 127, a mid grey.
            var alpha = a / 255.0;
            result[offset] = (byte)Math.Clamp(Math.Round(b * alpha + 255 * (1 - alpha)), 0, 255);
            result[offset + 1] = (byte)Math.Clamp(Math.Round(g * alpha + 255 * (1 - alpha)), 0, 255);
            result[offset + 2] = (byte)Math.Clamp(Math.Round(r * alpha + 255 * (1 - alpha)), 0, 255);
            result[offset + 3] = 255;
        }

        return result;
    }

    private static string BuildCacheKey(string pdfPath, int pageIndex, int width, int height)
    {
        return $"{BuildPresentationIdentity(pdfPath)}:{pageIndex}:{width}:{height}";
    }

    private static string BuildPresentationIdentity(string pdfPath)
    {
        // The last write time is part of the key, so an edited file no longer matches old cache
        // entries. A missing file uses 0.
        var lastWrite = File.Exists(pdfPath) ? File.GetLastWriteTimeUtc(pdfPath).Ticks : 0;
        return $"{pdfPath}:{lastWrite}:pdf";
    }

    private void CachePreviewLocked(string key, byte[] bytes)
    {
        // The cache holds at most ten entries for thumbnails and full-screen images together. When
        // it is full, one key, the first the dictionary enumerates, is removed.
        if (_previewCache.Count >= 10)
        {
            _previewCache.Remove(_previewCache.Keys.First());
        }

        _previewCache[key] = bytes;
    }

    private void ClearPreviewCacheLocked()
    {
        _previewCache.Clear();
    }

    private void InvokeOnUiThread(Action action)
    {
        // Once the dispatcher is shutting down, window work is skipped entirely.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Calls from other threads are queued at Send priority and not awaited, so the caller
        // releases _sync before the action runs.
        _dispatcher.BeginInvoke(action, DispatcherPriority.Send);
    }

    private static bool IsOperatorCue(string actionId)
    {
        // The id given here has already been trimmed and lower-cased.
        return actionId is "fundo_musical" or "cue_entrada" or "cue_video" or "encerrar_musica" or "mensagem_operador";
    }

    private static string BuildOperatorCueMessage(RemoteActionRequest request)
    {
        // The id is trimmed and lower-cased as in ExecuteAsync, so every id that passed
        // IsOperatorCue gets its own message.
        return (request.ActionId ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "fundo_musical" => "Aviso de fundo musical enviado ao operador.",
            "cue_entrada" => "Aviso de entrada enviado ao operador.",
            "cue_video" => "Aviso de video enviado ao operador.",
            "encerrar_musica" => "Aviso para encerrar musica enviado ao operador.",
            "mensagem_operador" when !string.IsNullOrWhiteSpace(request.Message) =>
                "Alerta para operador do PC: " + request.Message.Trim(),
            "mensagem_operador" => "Alerta enviado ao operador do PC.",
            _ => "Aviso enviado ao operador."
        };
    }

    private static byte[] BuildPlaceholderPreview(PreviewSlot slot, string message, int targetWidth)
    {
        // The title comes from the slot. The message comes from whichever caller detected the
        // problem.
        var title = slot == PreviewSlot.Current ? "Pagina atual" : "Proxima pagina";
        return LightweightPreviewRenderer.BuildPlaceholder(title, message);
    }
}
