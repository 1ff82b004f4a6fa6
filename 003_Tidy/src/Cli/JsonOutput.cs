/*
 * Defines the versioned JSON envelope that wraps each command's result or error together with the
 * schema and tool identification.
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
