/*
 * Keeps the user's presets as one JSON list in a per-user application data folder. LoadAll returns
 * an empty list when the file is missing or can't be read. Upsert and Delete each load the whole
 * file (throwing when it can't be read), change the list and write it all back through SaveAll,
 * and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HuntMultiView
{
    sealed class PresetStore
    {
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public PresetStore()
        {
            // Creating the folder here means SaveAll never has to check whether it exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuntMultiView");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "presets.json");
        }

        public string PathName { get { return _path; } }

        public List<Preset> LoadAll(bool rethrow = false)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new List<Preset>();
                }
                var text = File.ReadAllText(_path, Encoding.UTF8);
                var items = _json.Deserialize<List<Preset>>(text);
                if (items == null)
                {
                    return new List<Preset>();
                }
                // A JSON array can hold null entries; dropping them lets callers read Name without
                // a null check.
                items.RemoveAll(delegate(Preset p) { return p == null; });
                return items;
            }
            catch
            {
                // A read or parse error yields an empty list for display; Upsert and Delete ask
                // for the error instead, so they never write that empty list over the file.
                if (rethrow) throw;
                return new List<Preset>();
            }
        }

        public void SaveAll(List<Preset> presets)
        {
            // Writing to a side file first leaves the existing presets file untouched if
            // serialization or the write fails.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _json.Serialize(presets ?? new List<Preset>()), Encoding.UTF8);
            if (!File.Exists(_path))
            {
                File.Move(tmp, _path);
                return;
            }
            try
            {
                // Swaps the new file into place and keeps the previous contents as a .bak file,
                // ignoring metadata merge errors.
                File.Replace(tmp, _path, _path + ".bak", true);
            }
            catch
            {
                // If the swap fails, the new contents overwrite the file by copy, and the side
                // file is then removed if possible.
                File.Copy(tmp, _path, true);
                try { File.Delete(tmp); } catch { }
            }
        }

        public void Upsert(Preset preset)
        {
            var items = LoadAll(true);
            // Names match ignoring case under the current culture, so "Alpha" replaces an existing
            // "alpha"; only the first match is replaced.
            int idx = items.FindIndex(delegate(Preset x) { return String.Equals(x.Name, preset.Name, StringComparison.CurrentCultureIgnoreCase); });
            if (idx >= 0) items[idx] = preset; else items.Add(preset);
            SaveAll(items);
        }

        public void Delete(string name)
        {
            var items = LoadAll(true);
            // Removes every preset whose name matches in this way, not just the first.
            items.RemoveAll(delegate(Preset x) { return String.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase); });
            SaveAll(items);
        }
    }
}
