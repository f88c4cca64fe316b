// Stand-in for the diagnostics upload endpoint: a multipart post of the metadata and the archive
// (ZalvaRa.Core DiagnosticUpload), checked for the consent it must carry, kept, and answered with
// a support reference.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ZalvaRa.Core.Diagnostics;

namespace ZalvaRa.Stubs;

public sealed partial class ManagementApiStandIn
{
    private const string ReferenceAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The uploads kept: their reference, metadata and archive.</summary>
    public List<(string Reference, JsonObject Metadata, byte[] Archive)> DiagnosticUploads { get; } = [];

    /// <summary>The endpoint the diagnostics sender is pointed at.</summary>
    public Uri DiagnosticsEndpoint => DiagnosticUpload.EndpointOf(BaseAddress);

    private void MapDiagnosticsRoutes() => Map(HttpMethod.Post, DiagnosticUpload.RelativePath, async (request, rest) =>
    {
        JsonObject? metadata = null;
        byte[]? archive = null;
        foreach (var part in request.Content as MultipartFormDataContent ?? [])
        {
            var name = part.Headers.ContentDisposition?.Name?.Trim('"');
            if (name == "metadata")
            {
                metadata = JsonNode.Parse(await part.ReadAsStringAsync().ConfigureAwait(false)) as JsonObject;
            }
            else if (name == "archive")
            {
                archive = await part.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        if (metadata is null || archive is not { Length: > 0 }
            || metadata["consent"]?.GetValue<bool>() != true
            || metadata["consentTextId"]?.GetValue<string>() != DiagnosticUpload.ConsentTextId)
        {
            return Answer(HttpStatusCode.UnprocessableEntity, new JsonObject { ["code"] = "invalid" });
        }

        var reference = "DIAG-" + RandomNumberGenerator.GetString(ReferenceAlphabet, 4)
            + "-" + RandomNumberGenerator.GetString(ReferenceAlphabet, 4);
        lock (_state)
        {
            DiagnosticUploads.Add((reference, metadata, archive));
        }

        return Answer(HttpStatusCode.Created, new JsonObject { ["reference"] = reference });
    });
}
