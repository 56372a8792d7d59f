/*
 * Persists the full list of WireGuard configs as one indented JSON array in app data. Every add,
 * delete and update reads the whole file, changes the list in memory and rewrites the file, with
 * no caching or locking between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VPNxMAUI01x02.Models;

namespace VPNxMAUI01x02.Services
{
    public class WireGuardConfigStore
    {
        private string FilePath =>
            Path.Combine(FileSystem.AppDataDirectory, "wg_configs.json");

        public async Task<List<WireGuardConfig>> LoadAllAsync()
        {
            // A missing file means no configs; malformed JSON, unlike in SettingsService, throws
            // JsonException to the caller.
            if (!File.Exists(FilePath))
                return [];

            var json = await File.ReadAllTextAsync(FilePath);
            return JsonSerializer.Deserialize<List<WireGuardConfig>>(json)
                ?? [];
        }

        public async Task SaveAllAsync(List<WireGuardConfig> configs)
        {
            var json = JsonSerializer.Serialize(configs, JsonOptions);
            await File.WriteAllTextAsync(FilePath, json);
        }

        public async Task AddAsync(WireGuardConfig config)
        {
            var all = await LoadAllAsync();
            // No Id check, so adding a config whose Id already exists stores a second entry.
            all.Add(config);
            await SaveAllAsync(all);
        }

        public async Task DeleteAsync(string id)
        {
            var all = await LoadAllAsync();
            // Removes every entry with this Id and rewrites the file even when none matched.
            all.RemoveAll(c => c.Id == id);
            await SaveAllAsync(all);
        }

        public async Task UpdateAsync(WireGuardConfig updated)
        {
            var all = await LoadAllAsync();
            var idx = all.FindIndex(c => c.Id == updated.Id);
            // An unknown Id leaves the file untouched and raises no error.
            if (idx >= 0)
            {
                all[idx] = updated;
                await SaveAllAsync(all);
            }
        }

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    }
}
