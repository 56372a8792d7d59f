/*
 * Loads and saves app settings as a JSON file in app data, keeping the loaded object cached so
 * later loads skip the disk. A missing or unreadable file yields default settings rather than an
 * error.
 */
using System.IO;
using System.Text.Json;
using VPNxMAUI01x02.Models;

namespace VPNxMAUI01x02.Services
{
    public class SettingsService
    {
        private static readonly string FilePath = Path.Combine(FileSystem.AppDataDirectory, "settings.json");
        private AppSettings? _cached;

        public async Task<AppSettings> LoadAsync()
        {
            // The cached instance itself is returned, so callers editing it change what later
            // loads return even before SaveAsync.
            if (_cached != null) return _cached;
            if (!File.Exists(FilePath))
            {
                _cached = new AppSettings();
                return _cached;
            }
            try
            {
                var json = await File.ReadAllTextAsync(FilePath);
                _cached = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                _cached = new AppSettings();
            }
            return _cached;
        }

        public async Task SaveAsync(AppSettings settings)
        {
            // The cache is replaced before the write, so a failed write still leaves the new
            // settings in memory.
            _cached = settings;
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(FilePath, json);
        }
    }
}
