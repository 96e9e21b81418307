using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Tortarix.Catalog.MidiGeneration;

/// <summary>
/// Client of the catalog's MIDI generation calls. Each is a POST of a JSON request to
/// <c>{Catalog:Uri}/generate/{prompt|chords|continuation}</c>; the answer carries MIDI as a
/// base64-encoded Standard MIDI File (the form <see cref="PatternMidiExporter"/> writes).
/// </summary>
public sealed class CatalogMidiGenerationService(HttpClient http, IOptions<CatalogOptions> options)
{
    private string Endpoint(string call) => options.Value.Uri.TrimEnd('/') + "/generate/" + call;

    public Task<MidiGenerationOutputs> GenerateFromPromptAsync(
        string? userIdea, string? genre, string mood, string[]? instruments, string key, int[]? timeSignature,
        string tempo, string? chords, string useCase, double temperature, double? topP, int variations,
        CancellationToken ct = default) =>
        PostAsync<MidiGenerationOutputs>("prompt", new PromptRequest(userIdea, genre, mood, instruments, key, timeSignature,
            tempo, chords, useCase, temperature, topP, variations), ct);

    public Task<MidiGenerationResult> GenerateFromChordsAsync(string chords, double bpm, double variety, int? seed,
        CancellationToken ct = default) =>
        PostAsync<MidiGenerationResult>("chords", new ChordsRequest(chords, bpm, variety, seed), ct);

    /// <summary>Notes that follow the prompt's, from startSec to endSec; they come back starting at tick 0.</summary>
    public Task<MidiGenerationResult> GenerateContinuationAsync(string prompt, double startSec, double endSec, double variety,
        string? controlsBase64, CancellationToken ct = default) =>
        PostAsync<MidiGenerationResult>("continuation", new ContinuationRequest(prompt, startSec, endSec, variety, controlsBase64), ct);

    private async Task<T> PostAsync<T>(string call, object request, CancellationToken ct)
    {
        var body = new StringContent(JsonSerializer.Serialize(request, request.GetType(), CatalogSerializer.Options), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(Endpoint(call), body, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(CatalogSerializer.Options, ct)
               ?? throw new InvalidDataException($"The catalog answered the {call} generation with nothing.");
    }

    private sealed record PromptRequest(
        string? UserIdea, string? Genre, string Mood, string[]? Instruments, string Key, int[]? TimeSignature,
        string Tempo, string? Chords, string UseCase, double Temperature, double? TopP, int Variations);

    private sealed record ChordsRequest(string Chords, double Bpm, double Variety, int? Seed);

    private sealed record ContinuationRequest(string Prompt, double StartSec, double EndSec, double Variety, string? ControlsBase64);
}

/// <summary>One generated piece: a Standard MIDI File, base64-encoded.</summary>
public sealed record MidiGenerationResult(string Midi);

/// <summary>The variations a prompt generation returns.</summary>
public sealed record MidiGenerationOutputs(IReadOnlyList<MidiGenerationResult> Outputs);
