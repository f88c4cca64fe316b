using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Api;

/// <summary>Accepte un texte ou sa forme numérique sans modifier la valeur envoyée par l'API.</summary>
internal sealed class LenientTextConverter : JsonConverter<string?>
{
    /// <summary>Le convertisseur traite aussi la valeur nulle.</summary>
    public override bool HandleNull => true;

    /// <summary>Lit un texte, un entier ou une valeur nulle.</summary>
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number when reader.TryGetInt64(out long value) => value.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new JsonException("A number or a text was expected.")
        };

    /// <summary>Écrit la valeur comme texte, ou la valeur nulle.</summary>
    public override void Write(
        Utf8JsonWriter writer,
        string? value,
        JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // HandleNull is true, so null values also reach Write and must be written here explicitly.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Values are always written as JSON text, so a port read as 443 goes back as "443".
        writer.WriteStringValue(value);
    }
}
