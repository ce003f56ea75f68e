/*
 * Defines the fixed strings for every remote command and gathers all of them into one ordered
 * list.
 */
namespace FullSlideRemote.Core.Protocol;

public static class ActionIds
{
    // Comandos enviados pelo celular via WebSocket para o PC.
    public const string Previous = "anterior";
    /// <summary>
    /// Being const, these values are copied into calling assemblies at build time, so a changed
    /// value reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const string Next = "proximo";
    public const string First = "primeiro";
    public const string Last = "ultimo";
    public const string Start = "iniciar";
    public const string Stop = "encerrar";
    public const string BlackScreen = "tela_preta";
    public const string MusicCue = "fundo_musical";
    public const string GoToSlide = "ir_slide";
    public const string ToggleMedia = "pausar_retomar_midia";
    public const string VolumeMute = "volume_mute";
    public const string EntranceCue = "cue_entrada";
    public const string VideoCue = "cue_video";
    public const string StopMusicCue = "encerrar_musica";
    public const string OperatorMessage = "mensagem_operador";

    /// <summary>
    /// Lists all fifteen constants in declaration order; a constant added above appears here only
    /// if it is also listed by hand.
    /// </summary>
    public static readonly string[] InitialCommands =
    [
        Previous,
        Next,
        First,
        Last,
        Start,
        Stop,
        BlackScreen,
        MusicCue,
        GoToSlide,
        ToggleMedia,
        VolumeMute,
        EntranceCue,
        VideoCue,
        StopMusicCue,
        OperatorMessage
    ];
}
