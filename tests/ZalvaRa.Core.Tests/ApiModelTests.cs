/*
 * Checks that two generated API models read and write byte counters above the 32-bit range as
 * whole 64-bit values, by parsing one JSON text into each and writing one back.
 */
using System.Text.Json;
using Microsoft.Kiota.Serialization.Json;
using ZalvaRa.Core.Api.Models;

namespace ZalvaRa.Core.Tests;

public sealed class ApiModelTests
{
    /// <summary>
    /// 5368709120 is 5 GiB and 3000000000 is about 2.8 GiB, so both exceed int.MaxValue
    /// (2147483647) and would be cut short in an int.
    /// </summary>
    private const string Counters = """{ "rxBytes": 5368709120, "txBytes": 3000000000 }""";

    [Fact]
    public void ByteCountersPastTwoGibibytesAreReadAndWrittenWhole()
    {
        var stats = Parse(Counters).GetObjectValue(ClientStats_tunnels.CreateFromDiscriminatorValue)!;
        var peer = Parse(Counters).GetObjectValue(AgentReport_interfaces_peers.CreateFromDiscriminatorValue)!;

        Assert.Equal<long?>(5368709120L, stats.RxBytes);
        Assert.Equal<long?>(3000000000L, stats.TxBytes);
        Assert.Equal<long?>(5368709120L, peer.RxBytes);
        Assert.Equal<long?>(3000000000L, peer.TxBytes);

        // The written JSON is read back with GetInt64, so a value truncated on writing would fail
        // here.
        using var writer = new JsonSerializationWriter();
        writer.WriteObjectValue(null, peer);
        using var written = JsonDocument.Parse(writer.GetSerializedContent());
        Assert.Equal(5368709120L, written.RootElement.GetProperty("rxBytes").GetInt64());
    }

    private static JsonParseNode Parse(string json) => new(JsonDocument.Parse(json).RootElement);
}
