/*
 * Persists the app's JSON files in a per-user application data folder, and keeps the hunt log
 * store that uses it. JsonFile reads and writes whole objects with a 64 MB length limit, writing
 * through a temporary file. HuntStore loads the hunt log once on first access and repairs missing
 * or too-small values. After each edit it writes the whole file and raises Changed so listeners
 * can refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HuntMultiView
{
    static class JsonFile
    {
        public static string Folder
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuntMultiView");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static T Load<T>(string name) where T : class, new()
        {
            string path = Path.Combine(Folder, name);
            try
            {
                if (File.Exists(path))
                {
                    // 기본 길이 제한을 넘으면 불러오기 전체가 실패하므로 64MB까지 허용한다.
                    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                    T v = json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                    // A file holding only JSON null deserializes to null and falls through to a
                    // fresh default object, as does a missing file.
                    if (v != null) return v;
                }
            }
            catch
            {
                // 읽기에 실패해도 기존 파일을 보관해 두고 비우고 시작한다.
                try { File.Copy(path, path + ".broken-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); } catch { }
            }
            return new T();
        }

        public static void Save<T>(string name, T value)
        {
            string path = Path.Combine(Folder, name);
            string temp = path + ".tmp";
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            File.WriteAllText(temp, json.Serialize(value), Encoding.UTF8);
            if (!File.Exists(path)) { File.Move(temp, path); return; }
            // This swaps the new content in and keeps the previous file as .bak. If the swap
            // throws, the content is copied over the target and the temp file is removed.
            try { File.Replace(temp, path, path + ".bak", true); }
            catch
            {
                File.Copy(temp, path, true);
                try { File.Delete(temp); } catch { }
            }
        }
    }

    // 사냥 기록 장부. 편집할 수 있다.
    static class HuntStore
    {
        const string FileName = "hunt_records.json";
        static HuntFile _file;

        public static event System.Action Changed;

        public static HuntFile Data
        {
            get
            {
                if (_file == null)
                {
                    _file = JsonFile.Load<HuntFile>(FileName);
                    // Normalizes a loaded or partly written file so later code can use these
                    // members without null checks. Intervals under 5 seconds go back to their
                    // defaults.
                    if (_file.Records == null) _file.Records = new List<HuntRecord>();
                    if (_file.Settings == null) _file.Settings = new HuntSettings();
                    if (_file.Settings.SlotCharacters == null) _file.Settings.SlotCharacters = new Dictionary<string, string>();
                    if (_file.Settings.LiveExpSeconds < 5) _file.Settings.LiveExpSeconds = 15;
                    if (_file.Settings.IdleSeconds < 5) _file.Settings.IdleSeconds = 20;
                }
                return _file;
            }
        }

        public static void Save()
        {
            // A write failure reaches the caller and Changed does not fire. The in-memory data stays
            // current even when the disk copy does not.
            JsonFile.Save(FileName, Data);
            if (Changed != null) Changed();
        }

        public static void Add(HuntRecord record)
        {
            // A new record gets a GUID of 32 hex digits without dashes; an existing Id is kept.
            if (string.IsNullOrEmpty(record.Id)) record.Id = Guid.NewGuid().ToString("N");
            Data.Records.Add(record);
            Save();
        }

        public static void Remove(string id)
        {
            Data.Records.RemoveAll(r => r.Id == id);
            Save();
        }

        // 이 슬롯을 어떤 이름으로 잡을지. 정해 두지 않았으면 지금 로그인한 캐릭터를 그대로 쓴다.
        public static string SlotCharacter(int slot, string fallback)
        {
            string v;
            // Slots are stored under their number as a string key. A missing or blank value means
            // the slot follows the fallback character.
            return Data.Settings.SlotCharacters.TryGetValue(slot.ToString(), out v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
        }

        public static void SetSlotCharacter(int slot, string name)
        {
            // A null or blank name is stored as an empty string, which SlotCharacter then reads as
            // unset.
            Data.Settings.SlotCharacters[slot.ToString()] = (name ?? string.Empty).Trim();
            Save();
        }

        public static IEnumerable<string> Characters()
        {
            return System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Data.Records, r => r.Character), c => !string.IsNullOrWhiteSpace(c))),
                c => c);
        }

        // 기간([from, to)) 안의 기록. 캐릭터를 주면 그 캐릭터의 기록만 돌려준다.
        public static IEnumerable<HuntRecord> Between(DateTime fromKst, DateTime toKstExclusive, string character = null)
        {
            foreach (HuntRecord r in Data.Records)
            {
                DateTime d = KoreanTime.ParseDate(r.Date);
                // Dates compare by whole day. A record dated exactly fromKst is included, and one
                // dated toKstExclusive is left out.
                if (d < fromKst || d >= toKstExclusive) continue;
                // The character filter ignores case and is skipped when the argument is blank.
                if (!string.IsNullOrWhiteSpace(character) && !string.Equals(r.Character, character, StringComparison.OrdinalIgnoreCase)) continue;
                yield return r;
            }
        }
    }
}
