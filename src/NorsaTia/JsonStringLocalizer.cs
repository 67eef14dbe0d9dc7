/*
 * Serves localized strings from per-culture JSON key/value maps held in memory and keyed by
 * culture name. Construction loads the maps embedded in the assembly, then overlays maps from an
 * i18n folder on disk and watches that folder so edited .json files are reloaded while running;
 * each load replaces a culture's whole map. A lookup first tries the current culture name exactly.
 * It then falls back to the default thread culture, then to whichever loaded culture the
 * dictionary lists first, and finally returns the key itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;

namespace NorsaTia;

public class JsonStringLocalizer : IStringLocalizer
{
    private const string I18N_PATH = "i18n";
    private const string RESOURCE_PREFIX = "NorsaTia.i18n.";

    /// <summary>
    /// The outer key is a culture name taken from a file or resource name (for example zh-CN), and
    /// the inner map goes from key to text. Concurrent maps let the watcher callback replace
    /// entries while lookups read.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _i18NDic;
    private readonly Assembly _assembly;

    public JsonStringLocalizer()
    {
        _i18NDic = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
        _assembly = Assembly.GetExecutingAssembly();

        // Embedded data is loaded first, so disk files for the same culture replace it.
        LoadI18NDataFromEmbeddedResources();

        // Setup file provider for physical files (optional, for runtime updates)
        try
        {
            // GetI18nFolderPath creates the folder when it is missing, so the existence check
            // normally passes. Any exception in this block leaves only the embedded maps in use.
            var physicalPath = GetI18nFolderPath();
            if (Directory.Exists(physicalPath))
            {
                var fileProvider = new PhysicalFileProvider(physicalPath);
                // OnChange re-arms the watch after each callback. A change reloads every json file
                // in the folder, not only the one that changed.
                ChangeToken.OnChange(() => fileProvider.Watch("*.json"), () =>
                {
                    LoadI18NData(physicalPath);
                });
                LoadI18NData(physicalPath);
            }
        }
        catch
        {
            // File system access not available, use embedded resources only
        }
    }

    private void LoadI18NDataFromEmbeddedResources()
    {
        // Clearing happens only here, during construction. Disk reloads add or replace cultures
        // but never remove one whose file was deleted.
        _i18NDic.Clear();

        var resourceNames = _assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(RESOURCE_PREFIX) && name.EndsWith(".json"));

        foreach (var resourceName in resourceNames)
        {
            try
            {
                // Example: the resource NorsaTia.i18n.zh-CN.json gives the language zh-CN.
                var language = resourceName.Substring(RESOURCE_PREFIX.Length).Replace(".json", string.Empty);

                using var stream = _assembly.GetManifestResourceStream(resourceName);
                if (stream == null) continue;

                using var reader = new StreamReader(stream, Encoding.UTF8);
                var jsonString = reader.ReadToEnd();
                // A resource that fails to read or parse is reported to the console and skipped,
                // and the other cultures still load.
                var dictionary = JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(jsonString, SnakeCaseJsonOptions.Instance);
                if (dictionary != null) _i18NDic[language] = dictionary;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading embedded resource {resourceName}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Tries the working directory's i18n folder first, then one beside the executing assembly, and
    /// creates the last candidate if it doesn't exist. If creation fails, it falls back to an i18n
    /// folder under the temp path; a failure there propagates to the constructor's catch.
    /// </summary>
    private string GetI18nFolderPath()
    {
        var dataFolder = Path.Combine(Environment.CurrentDirectory, I18N_PATH);
        if (!Directory.Exists(dataFolder))
        {
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (assemblyLocation != null)
            {
                dataFolder = Path.Combine(assemblyLocation, I18N_PATH);
            }
        }

        if (!Directory.Exists(dataFolder))
        {
            try
            {
                Directory.CreateDirectory(dataFolder);
            }
            catch
            {
                dataFolder = Path.Combine(Path.GetTempPath(), I18N_PATH);
                Directory.CreateDirectory(dataFolder);
            }
        }

        return dataFolder;
    }

    private void LoadI18NData(string dataFolder)
    {
        var dataFiles = Directory.GetFiles(dataFolder, "*.json");
        foreach (var file in dataFiles)
        {
            // The file name without its extension is the culture key, so zh-CN.json maps to zh-CN.
            var language = Path.GetFileNameWithoutExtension(file);
            try
            {
                var dictionaryString = File.ReadAllText(file, Encoding.UTF8);
                var dictionary = JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(dictionaryString, SnakeCaseJsonOptions.Instance);
                if (dictionary != null) _i18NDic[language] = dictionary;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading physical resource {file}: {ex.Message}");
            }
        }
    }

    public LocalizedString this[string name]
    {
        get
        {
            var value = GetString(name);
            // GetString returns the key itself when nothing matches, so a missing entry yields the
            // key as the value.
            return new LocalizedString(name, value ?? $"{name} [{Thread.CurrentThread.CurrentCulture.Name}]", value == null);
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            // The looked-up text goes through string.Format, so placeholders like {0} are filled
            // from arguments. When the key is missing, the key text itself is what gets formatted.
            var actualValue = this[name];
            if (actualValue.ResourceNotFound)
            {
                return actualValue;
            }

            return new LocalizedString(name, string.Format(actualValue.Value, arguments), false);
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
    {
        // Uses the same fallback order as GetString: current culture, then default thread culture,
        // then the first key the dictionary enumerates. With no cultures loaded, the result is
        // empty.
        var currentCultureName = CultureInfo.CurrentCulture.Name;
        if (!_i18NDic.ContainsKey(currentCultureName) && CultureInfo.DefaultThreadCurrentCulture != null &&
            _i18NDic.ContainsKey(CultureInfo.DefaultThreadCurrentCulture.Name))
        {
            currentCultureName = CultureInfo.DefaultThreadCurrentCulture.Name;
        }
        else if (!_i18NDic.ContainsKey(currentCultureName) && _i18NDic.Count > 0)
        {
            currentCultureName = _i18NDic.Keys.First();
        }

        if (!_i18NDic.TryGetValue(currentCultureName, out var result))
        {
            return Enumerable.Empty<LocalizedString>();
        }

        // Entries come from a single culture's map; keys absent from it are not filled in from
        // other cultures.
        return result.Select(s => new LocalizedString(s.Key, s.Value, false));
    }

    private string GetString(string key)
    {
        // Only the exact culture name is matched, so a current culture of zh-CN does not use a map
        // loaded as zh.
        var cultureInfo = CultureInfo.CurrentCulture;

        if (!_i18NDic.ContainsKey(cultureInfo.Name))
        {
            if (CultureInfo.DefaultThreadCurrentCulture != null &&
                _i18NDic.ContainsKey(CultureInfo.DefaultThreadCurrentCulture.Name))
            {
                // 取默认语言中的资源文件
                return _i18NDic[CultureInfo.DefaultThreadCurrentCulture.Name].TryGetValue(key, out var value)
                    ? value
                    : key;
            }

            // 取第一个资源文件
            if (_i18NDic.Count > 0)
            {
                return _i18NDic[_i18NDic.Keys.First()].TryGetValue(key, out var value)
                    ? value
                    : key;
            }

            return key;
        }

        return _i18NDic[cultureInfo.Name].TryGetValue(key, out var val)
            ? val
            : key;
    }
}
