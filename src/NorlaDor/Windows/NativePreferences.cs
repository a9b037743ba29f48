/*
 * Reads, validates and writes the interface preferences, kept as a small JSON object in the given
 * directory or in a NorlaDor folder under local application data. Load falls back to Initial
 * when the file is missing, oversized, malformed or out of range. It rewrites the file, through
 * Save's temp-file-then-move write, whenever the stored accent is a string other than blue.
 * ApplyLocale and Text then use the chosen language for culture settings and for picking message
 * text.
 */
using System.Text.Json;

namespace NorlaDor.Windows;

internal sealed record NativePreferences(string Theme, string Language, string Accent)
{
    internal static NativePreferences Initial => new("system", "ru", "blue");

    internal static NativePreferences? Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var properties = value.EnumerateObject().ToArray();
        // Exactly these three keys, all with string values, are required; an extra key, a missing
        // key or a non-string value rejects the whole object.
        if (properties.Length != 3 || !properties.Select(property => property.Name).ToHashSet().SetEquals(["theme", "language", "accent"])
            || properties.Any(property => property.Value.ValueKind != JsonValueKind.String))
            return null;
        var theme = value.GetProperty("theme").GetString();
        var language = value.GetProperty("language").GetString();
        var accent = value.GetProperty("accent").GetString();
        if (theme is not ("system" or "light" or "dark" or "midnight")
            || language is not ("ru" or "en" or "uk")
            || accent is not ("blue" or "violet" or "mint" or "rose"))
            return null;
        // Whichever allowed accent was stored, the record is always built with blue.
        return new(theme, language, "blue");
    }

    internal static string Folder(string? directory) =>
        directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaDor");

    private static string FilePath(string? directory) => Path.Combine(Folder(directory), "interface-preferences.json");

    internal static NativePreferences Load(string? directory)
    {
        try
        {
            var filePath = FilePath(directory);
            // Files over 1024 bytes are never parsed and yield Initial.
            if (!File.Exists(filePath) || new FileInfo(filePath).Length > 1024) return Initial;
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            var preferences = Parse(document.RootElement) ?? Initial;
            // This check runs even when Parse rejected the object, so an invalid file with a
            // non-blue string accent is overwritten with the defaults; a failed rewrite is ignored
            // and the loaded values are still returned.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("accent", out var storedAccent)
                && storedAccent.ValueKind == JsonValueKind.String && storedAccent.GetString() != "blue")
                try { preferences.Save(directory); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            return preferences;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return Initial; }
    }

    internal void Save(string? directory)
    {
        var path = FilePath(directory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content goes to a .tmp sibling first and is then moved over the target, so an
        // interrupted write leaves the partial data under the .tmp name.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { theme = Theme, language = Language, accent = "blue" }));
        File.Move(path + ".tmp", path, true);
    }

    internal void ApplyLocale()
    {
        // Setting both the current-thread and the default cultures makes threads created later use
        // the language too.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(Language);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Any language other than en or uk selects the ru text.
    /// </summary>
    internal string Text(string ru, string en, string uk) => Language is "en" ? en : Language == "uk" ? uk : ru;
}
