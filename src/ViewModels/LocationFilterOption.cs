namespace GartaTro.UI.ViewModels;

/// <summary>
/// Opcija filtera po lokaciji (prikazni tekst, vrijednost i broj stavki)
/// </summary>
public record LocationFilterOption(string Label, string Value, int Count);
