namespace ZalvaRa.Presentation.ViewModels;

/// <summary>One selectable value in a preference combo — the persisted form beside its label.</summary>
public sealed record PreferenceOption(string Value, string Label);
