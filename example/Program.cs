/*
 * Starts the remote server on this machine with the simulator (or, with the argument "powerpoint",
 * the PowerPoint backend) as the presentation source, prints what the server reports, and lets
 * the operator approve ("s <id>") or reject ("n <id>") pairing requests from the console. "sair"
 * or the end of input stops the server.
 */
using FullSlideRemote.Core.PowerPoint;
using FullSlideRemote.Core.Presentation;
using FullSlideRemote.Core.Remote;

var source = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "mock";
IPresentationBackend backend = source switch
{
    "mock" => new MockPresentationBackend(),
    "powerpoint" => new PowerPointPresentationBackend(),
    _ => throw new ArgumentException("Fonte desconhecida: " + source + ". Use mock ou powerpoint.")
};

var provider = new MutablePresentationBackendProvider(backend);
await using var server = new RemoteServerService(provider);
server.LogReceived += (_, line) => Console.WriteLine(line);
server.StatusChanged += (_, info) => Console.WriteLine($"Servidor: {(info.IsRunning ? info.Url : "parado")} {info.PairingPayload}");
server.OperatorCueReceived += (_, cue) => Console.WriteLine($"Aviso: {cue.Label} - {cue.Comment}");
server.MediaUploaded += (_, upload) => Console.WriteLine($"Midia salva: {upload.FileName} em {upload.SavedPath} ({upload.SizeBytes} bytes)");
server.MediaControlRequested += (_, media) => Console.WriteLine($"Midia: {media.Command} {media.FileName ?? media.FileId} {media.FilePath}");
server.PairingApprovalRequested += (_, request) =>
    Console.WriteLine($"Pareamento pendente {request.Request.Id} de {request.Request.DeviceName} ({request.Request.RemoteAddress}). Digite s {request.Request.Id} ou n {request.Request.Id}.");

await server.StartAsync();
while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0)
    {
        continue;
    }

    if (parts[0] == "sair")
    {
        break;
    }

    if (parts.Length == 2 && parts[0] is "s" or "n")
    {
        var done = parts[0] == "s"
            ? server.ApprovePairingRequest(parts[1], out _)
            : server.RejectPairingRequest(parts[1], out _);
        if (!done)
        {
            Console.WriteLine("Solicitacao nao encontrada ou ja respondida.");
        }
    }
}
