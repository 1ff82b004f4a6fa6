/*
 * Defines the versioned JSON envelope that wraps each command's result or error together with the
 * schema and tool identification, and TidyJson, the one set of serializer settings that results,
 * envelopes and saved plan files are written and read with: camelCase names, and enums as their
 * declared names in camelCase, as the journal writes them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Tidy.Contracts;

namespace Tidy.Cli;

/// <summary>
/// The versioned JSON envelope.
/// </summary>
internal sealed record JsonEnvelope(
    int SchemaVersion,
    string Tool,
    string ToolVersion,
    string Command,
    object? Result,
    JsonError? Error);

internal sealed record JsonError(string Code, string Message);

/// <summary>
/// Reads and writes the JSON the command line shows and saves.
/// </summary>
internal static class TidyJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    /// <summary>
    /// Serializes by the runtime type, so a result passed as object keeps all its members.
    /// </summary>
    internal static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    /// <summary>
    /// Throws JsonException for text that is not JSON, lacks a required member, or is the literal null.
    /// </summary>
    internal static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("The file holds no value.");
}
