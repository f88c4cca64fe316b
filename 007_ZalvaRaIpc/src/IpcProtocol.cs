/*
 * Protocol constants: the message version and limits, with frames capped at 64 × 1024 = 65,536
 * bytes.
 */
namespace ZalvaRa.Ipc;

public static class IpcProtocol
{
    public const int CurrentVersion = 3;
    public const int MaxFrameBytes = 64 * 1024;
    public const int HeaderBytes = 4;
    public const int MaxJsonDepth = 16;
    public const int MaxTypeLength = 64;
    public static readonly TimeSpan FrameBodyTimeout = TimeSpan.FromSeconds(10);
}
