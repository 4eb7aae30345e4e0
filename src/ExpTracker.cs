/*
 * Defines the records and settings saved in the hunt log file, plus a helper that gives
 * Korean-time dates and period keys. HuntFile holds the record list and the settings. KoreanTime
 * turns the current clock or a UTC time into yyyy-MM-dd strings at UTC+9. It also builds the week
 * and month keys that group boss clears, with each week starting on Thursday.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace HuntMultiView
{
    // ==================================================================================
    // 사냥 기록 — 편집 가능한 로컬 장부
    // ==================================================================================

    sealed class HuntRecord
    {
        public HuntRecord() { }
        public string Id { get; set; }
        public string Date { get; set; }        // yyyy-MM-dd (KST)
        public string StartedAt { get; set; }
        public string EndedAt { get; set; }
        public string Character { get; set; }
        public int Slot { get; set; }
        public long Meso { get; set; }
        public long Fragments { get; set; }
        public int? ExpPercentMilli { get; set; }
        public long? ExpAmount { get; set; }
        public int ActiveSeconds { get; set; }
        public int DurationSeconds { get; set; }
        public string Note { get; set; }
        public bool Edited { get; set; }
    }

    sealed class HuntSettings
    {
        public HuntSettings()
        {
            // These are the defaults for a new file. HuntStore.Data also resets either interval to
            // these values when a loaded file holds less than 5.
            LiveExp = true;
            LiveExpSeconds = 15;
            IdleSeconds = 20;
            SlotCharacters = new Dictionary<string, string>();
        }
        public bool LiveExp { get; set; }
        public int LiveExpSeconds { get; set; }
        public int IdleSeconds { get; set; }

        // 슬롯 → 캐릭터명. 같은 슬롯을 고정해 두면 어떤 캐릭터를 키든 그 캐릭터가
        // 자기 패널에 잡힌다. 비워 두면 현재 로그인한 캐릭터를 따라간다.
        public Dictionary<string, string> SlotCharacters { get; set; }
    }

    sealed class HuntFile
    {
        public HuntFile()
        {
            Version = 1;
            Records = new List<HuntRecord>();
            Settings = new HuntSettings();
        }
        public int Version { get; set; }
        public List<HuntRecord> Records { get; set; }
        public HuntSettings Settings { get; set; }
    }

    static class KoreanTime
    {
        // 메이플 서버와 같은 하루를 쓰려면 현지 시각이 아니라 한국 시각을 기준으로 해야 한다.
        static TimeZoneInfo _zone;

        public static DateTime Now
        {
            get
            {
                // The zone is looked up once and cached. If the system has no zone by that id, a
                // custom zone with a fixed nine-hour offset is used instead.
                if (_zone == null)
                    try { _zone = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time"); }
                    catch { _zone = TimeZoneInfo.CreateCustomTimeZone("KST", TimeSpan.FromHours(9), "KST", "KST"); }
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _zone);
            }
        }

        public static DateTime FromUtc(DateTime utc)
        {
            return utc.ToUniversalTime().AddHours(9); // 한국은 서머타임이 없다.
        }

        public static string Today { get { return Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } }
        public static string DateOf(DateTime utc) { return FromUtc(utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // 목요일을 한 주의 시작으로 본다.
        public static DateTime WeekStart(DateTime kst)
        {
            DateTime d = kst.Date;
            // This is the number of days to step back to the latest Thursday; adding 7 keeps the
            // difference non-negative before the modulo. Example: Monday (1) gives (1 - 4 + 7) % 7
            // = 4, so it goes back four days to Thursday. A Thursday gives 0 and is its own week
            // start.
            int back = ((int)d.DayOfWeek - (int)DayOfWeek.Thursday + 7) % 7;
            return d.AddDays(-back);
        }

        public static string WeekKey(DateTime kst)
        {
            // Every day from a Thursday through the following Wednesday maps to the same key: "W"
            // plus that Thursday's date.
            return "W" + WeekStart(kst).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string MonthKey(DateTime kst)
        {
            return "M" + kst.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDate(string s)
        {
            DateTime d;
            // Unparsable or missing dates come back as DateTime.MinValue, so a range check treats
            // them as older than any real date.
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }
    }
}
