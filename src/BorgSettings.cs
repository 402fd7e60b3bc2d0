/*
 * Loads, normalizes and saves per-user agent settings as indented JSON in config.json under local
 * application data. It also derives the active key, API base URL and display name from
 * ServidorActivo. Load never throws: a missing file, a null result or any read or parse failure
 * yields defaults. Callers change properties, then call Save, which creates the folder before
 * writing.
 */
using System.Text.Json;

namespace WarPOSBorg;

public sealed class BorgSettings
{
    /// <summary>
    /// These defaults apply when the file is absent or its JSON omits a property.
    /// </summary>
    public int    Puesto     { get; set; } = 1;
    public string AgenteId   { get; set; } = "";
    public string Impresora  { get; set; } = "";
    public string ClaveConexion { get; set; } = "";
    public bool   IniciarConWindows { get; set; }

    public string ServidorActivo   { get; set; } = "local";
    public string UrlPersonalizada { get; set; } = "";

    public string ClaveLocal { get; set; } = "";
    public string ClaveTrinet { get; set; } = "";
    public string ClavePersonalizada { get; set; } = "";

    public static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WarPOS-borg"
        );

    public static string FilePath => Path.Combine(Folder, "config.json");

    public static BorgSettings Load()
    {
        try
        {
            var data      = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<BorgSettings>(File.ReadAllText(FilePath))
                : new BorgSettings();

            var settings = data ?? new BorgSettings();

            // When ClaveLocal is empty but ClaveConexion is set, the value is copied so
            // ClaveActiva still returns it under "local".
            if (string.IsNullOrEmpty(settings.ClaveLocal) && !string.IsNullOrEmpty(settings.ClaveConexion))
            {
                settings.ClaveLocal = settings.ClaveConexion;
            }

            // Any unrecognized value, such as "Local" with a capital letter, resets to "local".
            if (settings.ServidorActivo != "local" &&
                settings.ServidorActivo != "trinet" &&
                settings.ServidorActivo != "personalizado")
            {
                settings.ServidorActivo = "local";
            }

            return settings;
        }
        catch
        {
            return new BorgSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(
            FilePath,
            JsonSerializer.Serialize(
                this,
                new JsonSerializerOptions { WriteIndented = true }
            )
        );
    }

    /// <summary>
    /// Anything other than "trinet" or "personalizado" maps to the local entry here and in the next
    /// two properties.
    /// </summary>
    public string ClaveActiva =>
        ServidorActivo switch
        {
            "trinet" => ClaveTrinet,
            "personalizado" => ClavePersonalizada,
            _ => ClaveLocal
        };

    public string ApiActiva =>
        ServidorActivo switch
        {
            "trinet" => "https://pruebas.gimnasio.example/wpos/borg/",
            "personalizado" => UrlPersonalizada,
            _ => "http://localhost/wpos/borg/"
        };

    public string NombreServidor =>
        ServidorActivo switch
        {
            "trinet" => "Trinet",
            "personalizado" => "Personalizado",
            _ => "Localhost"
        };
}
