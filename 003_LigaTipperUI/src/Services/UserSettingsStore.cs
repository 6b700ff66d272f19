/*
 * Keeps per-user window and display settings as a JSON file in the local application-data folder
 * and writes them back on demand. Load reads that file if it exists. If the file is missing or
 * unusable, Load binds the "UserSettings" configuration section instead, copies values from the
 * newest readable user.config XML file, and saves at once, so later starts read the JSON file and
 * skip migration. Save needs the path that only Load assigns.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace LigaTipper.UI.Services;

public sealed class UserSettingsStore
{
    /// <summary>
    /// Not serialized, because System.Text.Json handles only public properties. Load sets it after
    /// deserializing or binding, and Save refuses to run while it is empty.
    /// </summary>
    private string _filePath = string.Empty;

    /// <summary>
    /// Property initializers act as defaults for keys missing from the JSON file or the
    /// configuration section, because both deserialization and binding start from a new instance.
    /// </summary>
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public int WindowState { get; set; }
    public int TippersPerRow { get; set; }
    public int SelectedMatchday { get; set; }
    public int SelectedTipperId { get; set; }
    public string SelectedTipperName { get; set; } = string.Empty;
    public bool HighlightSelectedTipper { get; set; } = true;
    public bool ShowRecordsIcon { get; set; } = true;
    public bool ShowSeasonTipsIcon { get; set; } = true;
    public bool StartImageAsBackground { get; set; }
    public string ColorScheme { get; set; } = "Turquoise";
    public bool UseBackgroundGradient { get; set; } = true;
    public string CustomStartImagePath { get; set; } = string.Empty;
    public double StartImageSize { get; set; } = 300;
    public double StartImageOpacity { get; set; } = 0.25;
    public string SelectedStatisticPlayerIds { get; set; } = "*";

    /// <summary>
    /// Only adds indentation. Property names stay exactly as declared, which matches the default
    /// options Load uses to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static UserSettingsStore Load(IConfiguration configuration, ILogger logger)
    {
        var filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LigaTipper",
            "user-settings.json");

        if (File.Exists(filePath))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                // A file holding just JSON null deserializes to null. That case is turned into
                // InvalidDataException so the matching handler below logs it and control falls
                // through to the defaults.
                var loadedSettings = JsonSerializer.Deserialize<UserSettingsStore>(json);
                if (loadedSettings is null)
                {
                    throw new InvalidDataException($"Die Benutzereinstellungen in '{filePath}' sind leer oder ungültig.");
                }

                loadedSettings._filePath = filePath;
                return loadedSettings;
            }
            catch (JsonException exception)
            {
                // The corrupt file is copied aside before falling through, because the Save call
                // at the end of Load overwrites the original. The timestamp has one-second
                // resolution and overwrite is false, so a second failure within the same second
                // throws IOException and only logs that the backup failed.
                var backupPath = $"{filePath}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
                try
                {
                    File.Copy(filePath, backupPath, overwrite: false);
                    logger.Warning(
                        exception,
                        "Die Benutzereinstellungen in '{FilePath}' enthalten ungültiges JSON und wurden als '{BackupPath}' gesichert.",
                        filePath,
                        backupPath);
                }
                catch (IOException backupException)
                {
                    logger.Warning(backupException, "Die ungültigen Benutzereinstellungen in '{FilePath}' konnten nicht gesichert werden.", filePath);
                }
                catch (UnauthorizedAccessException backupException)
                {
                    logger.Warning(backupException, "Die ungültigen Benutzereinstellungen in '{FilePath}' konnten nicht gesichert werden.", filePath);
                }
            }
            catch (InvalidDataException exception)
            {
                logger.Warning(exception, "Die Benutzereinstellungen in '{FilePath}' sind leer oder ungültig.", filePath);
            }
            catch (IOException exception)
            {
                logger.Warning(exception, "Die Benutzereinstellungen in '{FilePath}' konnten nicht gelesen werden.", filePath);
            }
            catch (UnauthorizedAccessException exception)
            {
                logger.Warning(exception, "Die Benutzereinstellungen in '{FilePath}' konnten nicht gelesen werden.", filePath);
            }
        }

        var settings = configuration.GetSection("UserSettings").Get<UserSettingsStore>() ?? new UserSettingsStore();
        settings._filePath = filePath;

        if (TryMigrateLegacySettings(settings, logger))
        {
            logger.Information("Alte LigaTipper-Benutzereinstellungen wurden übernommen.");
        }

        // Saving here creates the JSON file on first run, so the next Load returns early and
        // migration is not tried again. Exceptions from Save are not caught and reach the caller.
        settings.Save();
        return settings;
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(_filePath))
        {
            throw new InvalidOperationException("Der Speicherpfad für Benutzereinstellungen wurde nicht initialisiert.");
        }

        var directory = Path.GetDirectoryName(_filePath)
            ?? throw new InvalidOperationException("Der Ordner für Benutzereinstellungen konnte nicht ermittelt werden.");
        Directory.CreateDirectory(directory);

        // Writing to a sibling .tmp file and then moving it over the target means the target is
        // replaced only by a fully written file. A failure while serializing or writing leaves the
        // previous settings file as it was.
        var temporaryFilePath = $"{_filePath}.tmp";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temporaryFilePath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Scans the same LigaTipper folder and every subfolder for user.config files, newest write
    /// time first, and applies the first one that parses as XML and contains the expected settings
    /// section. Returns whether such a file was applied. Files with malformed XML are logged and
    /// skipped, and files without the section are skipped silently.
    /// </summary>
    private static bool TryMigrateLegacySettings(UserSettingsStore settings, ILogger logger)
    {
        var localSettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LigaTipper");
        if (!Directory.Exists(localSettingsDirectory))
        {
            return false;
        }

        foreach (var settingsFile in Directory
            .EnumerateFiles(localSettingsDirectory, "user.config", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc))
        {
            XDocument document;
            try
            {
                document = XDocument.Load(settingsFile);
            }
            catch (XmlException exception)
            {
                logger.Warning(exception, "Alte Benutzereinstellungen in {SettingsFile} konnten nicht gelesen werden.", settingsFile);
                continue;
            }

            var section = document.Root?
                .Element("userSettings")?
                .Element("LigaTipper.UI.Properties.Settings");
            if (section is null)
            {
                continue;
            }

            // Only the listed values are migrated. The colour scheme, the icon and the other
            // start-image options keep their configuration or default values.
            ApplyLegacyValues(settings, section, logger, settingsFile);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Property names double as the legacy setting names through nameof, so renaming a property
    /// silently stops that value from migrating. A value absent from the file leaves the current
    /// value untouched.
    /// </summary>
    private static void ApplyLegacyValues(
        UserSettingsStore settings,
        XElement section,
        ILogger logger,
        string filePath)
    {
        ApplyDouble(section, nameof(WindowLeft), value => settings.WindowLeft = value, logger, filePath);
        ApplyDouble(section, nameof(WindowTop), value => settings.WindowTop = value, logger, filePath);
        ApplyDouble(section, nameof(WindowWidth), value => settings.WindowWidth = value, logger, filePath);
        ApplyDouble(section, nameof(WindowHeight), value => settings.WindowHeight = value, logger, filePath);
        ApplyInt(section, nameof(WindowState), value => settings.WindowState = value, logger, filePath);
        ApplyInt(section, nameof(TippersPerRow), value => settings.TippersPerRow = value, logger, filePath);
        ApplyInt(section, nameof(SelectedMatchday), value => settings.SelectedMatchday = value, logger, filePath);
        ApplyInt(section, nameof(SelectedTipperId), value => settings.SelectedTipperId = value, logger, filePath);
        ApplyString(section, nameof(SelectedTipperName), value => settings.SelectedTipperName = value);
        ApplyBool(section, nameof(HighlightSelectedTipper), value => settings.HighlightSelectedTipper = value, logger, filePath);
        ApplyString(section, nameof(CustomStartImagePath), value => settings.CustomStartImagePath = value);
        ApplyString(section, nameof(SelectedStatisticPlayerIds), value => settings.SelectedStatisticPlayerIds = value);
    }

    /// <summary>
    /// Returns the text of the value element under the first setting element whose name attribute
    /// equals the name exactly, case included. Returns null when the setting or its value element
    /// is absent. An empty value element comes back as an empty string.
    /// </summary>
    private static string? ReadLegacyValue(XElement section, string name)
    {
        var setting = section.Elements("setting")
            .FirstOrDefault(element => string.Equals((string?)element.Attribute("name"), name, StringComparison.Ordinal));
        return setting?.Element("value")?.Value;
    }

    /// <summary>
    /// Applies any string found, including an empty one, without validation, so nothing is ever
    /// logged here.
    /// </summary>
    private static void ApplyString(XElement section, string name, Action<string> apply)
    {
        var value = ReadLegacyValue(section, name);
        if (value is not null)
        {
            apply(value);
        }
    }

    private static void ApplyDouble(
        XElement section,
        string name,
        Action<double> apply,
        ILogger logger,
        string filePath)
    {
        var value = ReadLegacyValue(section, name);
        if (value is null)
        {
            return;
        }

        // Tries the invariant culture first, then the current culture, so "1234.5" parses and a
        // comma decimal like "1234,5" can still parse. The invariant culture allows no thousands
        // separator, so it does not read that comma as one.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
        {
            apply(parsed);
            return;
        }

        // An unparseable value is only logged, and the property keeps whatever configuration or
        // default value it had.
        logger.Warning("Der alte Einstellungswert {SettingName} in {SettingsFile} ist ungültig.", name, filePath);
    }

    private static void ApplyInt(
        XElement section,
        string name,
        Action<int> apply,
        ILogger logger,
        string filePath)
    {
        var value = ReadLegacyValue(section, name);
        if (value is null)
        {
            return;
        }

        // Invariant integer parsing allows surrounding whitespace and a leading sign but rejects
        // "1.5" or "1,000", which are logged below instead of applied.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            apply(parsed);
            return;
        }

        logger.Warning("Der alte Einstellungswert {SettingName} in {SettingsFile} ist ungültig.", name, filePath);
    }

    private static void ApplyBool(
        XElement section,
        string name,
        Action<bool> apply,
        ILogger logger,
        string filePath)
    {
        var value = ReadLegacyValue(section, name);
        if (value is null)
        {
            return;
        }

        // Accepts "True" or "false" in any letter case with surrounding whitespace. Values such as
        // "1", "0" or "yes" fail and are logged.
        if (bool.TryParse(value, out var parsed))
        {
            apply(parsed);
            return;
        }

        logger.Warning("Der alte Einstellungswert {SettingName} in {SettingsFile} ist ungültig.", name, filePath);
    }
}
