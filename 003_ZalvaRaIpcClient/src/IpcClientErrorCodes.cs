/*
 * String codes for client-side failures, carried in IpcClientException.Code and partly grouped by
 * IsServiceUnreachable.
 */
namespace ZalvaRa.Ipc.Client;

public static class IpcClientErrorCodes
{
    public const string ServiceUnavailable = "service_unavailable";
    public const string AccessDenied = "access_denied";
    public const string ConnectionLost = "connection_lost";
    public const string ServerUntrusted = "server_untrusted";
    public const string InvalidResponse = "invalid_response";
}
