/*
 * Optional support contact fields; none is required, so unset ones stay null.
 */
namespace ZalvaRa.Cli.Output.Json;

internal sealed record SupportContactOutput
{
    public string Url { get; init; }

    public string Email { get; init; }

    public string Phone { get; init; }

    public string PhoneTollFree { get; init; }
}
