/*
 * Keeps per-symbol lists of named start-time entries as one JSON string inside the chart user
 * settings. GetSettings parses that string into a fresh list on every call. Add and Remove each
 * load the whole list, change one symbol's entry, and write all of it back through Save. Nothing
 * is cached between calls, so a list that is changed but never passed to Save is lost.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI
{
    public class AVWAPSetting
    {
        public long StartTimeT { get; set; }
        public string ReferenceName { get; set; }
    }

    /// <summary>
    /// One symbol's entries; the helper matches Symbol without regard to case.
    /// </summary>
    public class AVWAPSettings
    { 
        public string Symbol { get; set; }

        public List<AVWAPSetting> Items { get; set; } = new List<AVWAPSetting>();
    }

    public static class AVWAPSettingsHelper
    {

        public static void Add(string symbol, string referenceName, long startTimeT)
        {
            var settings = GetSettings();
            // FindIndex gives -1 when no entry has this symbol, and that drives both the null item
            // here and the append branch below.
            var index = settings.FindIndex(x => x.Symbol.EqualsIgnoreCase(symbol));
            var item = index > -1 ? settings[index] : null;
            // A missing entry, or one whose Items is null, is rebuilt empty; for an existing index
            // the rebuilt entry then replaces the old one in place.
            if (item == null || item.Items == null)
            {
                item = new AVWAPSettings()
                {
                    Symbol = symbol,
                    Items = new List<AVWAPSetting>()
                };
            }

            // Reference names are unique per symbol, ignoring case, so adding "VWAP1" after
            // "vwap1" keeps the first start time; Save still runs.
            if(!item.Items.Any(x => x.ReferenceName.EqualsIgnoreCase(referenceName)))
            {
                item.Items.Add(new AVWAPSetting()
                {
                    ReferenceName = referenceName,
                    StartTimeT = startTimeT
                });
            }

            if (index > -1)
            {
                settings[index] = item;
            }
            else
            {
                settings.Add(item);
            }

            Save(settings);
        }

        /// <summary>
        /// Save runs even when nothing matched, rewriting the unchanged list.
        /// </summary>
        public static void Remove(string symbol, string referenceName)
        {
            var settings = GetSettings();
            var index = settings.FindIndex(x => x.Symbol.EqualsIgnoreCase(symbol));
            if (index > -1)
            {
                if (settings[index] != null && settings[index].Items.HasAny())
                {
                    // Only the first match is removed, which is enough because Add keeps names
                    // unique.
                    var settingItem = settings[index].Items.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase(referenceName));
                    if(settingItem != null)
                    {
                        settings[index].Items.Remove(settingItem);
                    }
                }
            }

            Save(settings);
        }

        /// <summary>
        /// The returned list belongs to a freshly parsed copy, so edits to it persist only if that
        /// copy is passed to Save.
        /// </summary>
        public static List<AVWAPSetting> GetAVWAPItemSettings(string symbol)
        {
            var settings = GetSettings();
            var item = settings.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(symbol));
            if (item != null)
            {
                return item.Items;
            }

            return new List<AVWAPSetting>();
        }

        public static List<AVWAPSettings> GetSettings()
        {
            try
            {
                // Any exception or a null result from parsing falls through to an empty list, so
                // callers never receive null.
                var settings = JsonConvert.DeserializeObject<List<AVWAPSettings>>(ChartStyleUserSettings.GetInstance().AVWAPSettings);
                if (settings != null)
                {
                    return settings;
                }
            }
            catch { }

            return new List<AVWAPSettings>();
        }

        /// <summary>
        /// Serialization or save failures are swallowed, and the caller gets no signal that nothing
        /// was stored.
        /// </summary>
        public static void Save(List<AVWAPSettings> settings)
        {
            try
            {
                var userSetting = ChartStyleUserSettings.GetInstance();
                var json = JsonConvert.SerializeObject(settings);
                userSetting.AVWAPSettings = json;
                userSetting.Save();
            }
            catch { }
        }
    }
}
