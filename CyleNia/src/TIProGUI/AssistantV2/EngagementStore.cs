using System;
using System.IO;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AssistantV2.Holly;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Where the engagement state and the chosen hero live on disk:
    /// <c>ASSISTANT_ENGAGEMENT_V2.XML</c> in the layout folder.
    /// </summary>
    /// <remarks>
    /// It lives here and not in the view: a view has no reason to know how its state is
    /// persisted.
    /// </remarks>
    public sealed class EngagementStore
    {
        public const string FileName = "ASSISTANT_ENGAGEMENT_V2.XML";

        static EngagementStore _shared;

        readonly string _path;
        AssistantEngagement _engagement;

        /// <summary>Null until a hero is chosen.</summary>
        HollyHeroKind? _hero;
        bool _loaded;

        /// <param name="path">Null keeps this engagement off the disk - a test, or a host
        /// with nowhere writable. The session still knows who the hero was this session,
        /// which is all the picker and the stage need to agree.</param>
        public EngagementStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The one store for the app, in the layout folder; kept off the disk when there is none.
        /// </summary>
        public static EngagementStore Shared
        {
            get
            {
                if (_shared != null) return _shared;
                string folder = null;
                // Any failure finding the layout folder leaves a store that never touches the
                // disk.
                try { folder = LayoutManager.Instance()?.Directory; } catch { }
                // Not locked, so two threads on first access could each make a store.
                _shared = new EngagementStore(string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName));
                return _shared;
            }
        }

        public AssistantEngagement Engagement
        {
            get { Load(); return _engagement; }
        }

        /// <summary>Who to draw. Null until someone chooses.</summary>
        public HollyHeroKind? Hero
        {
            get { Load(); return _hero; }
        }

        /// <summary>Raised after a chosen hero is kept, so every drawn face agrees without closing a window.</summary>
        public event Action<HollyHeroKind> HeroChanged;

        /// <summary>
        /// Raised with what each recorded action earned, after the state is saved.
        /// </summary>
        public event Action<EngagementReward> Changed;

        /// <summary>
        /// Keeps the chosen hero in this file and tells everyone who draws her.
        /// </summary>
        public void SetHero(HollyHeroKind hero)
        {
            Load();
            // Choosing the hero already shown neither saves nor raises HeroChanged.
            if (_hero == hero) return;
            _hero = hero;
            Save();
            HeroChanged?.Invoke(hero);
        }

        public EngagementReward Record(EngagementAction action, DateTime now,
            ZenbeLio.Configuration.ConfigurationType? kind = null, bool aboutGaps = false)
        {
            // State is changed before Save, so the reward still comes back and Changed still fires
            // when the write fails.
            var reward = Engagement.Record(action, now, kind, aboutGaps);
            Save();
            Changed?.Invoke(reward);
            return reward;
        }

        void Load()
        {
            if (_loaded) return;
            // Set before reading, so a failed read is not retried. The fresh state replaces what
            // was on disk at the next Save.
            _loaded = true;
            _engagement = new AssistantEngagement();
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path)) return;
                var document = new XmlDocument();
                document.Load(_path);
                _engagement = AssistantEngagement.ReadFrom(document.DocumentElement);
                var saved = document.DocumentElement?.GetAttribute("HERO");
                if (!string.IsNullOrWhiteSpace(saved))
                    _hero = AssistantFaces.ParseHero(saved);
            }
            catch
            {
                _engagement = new AssistantEngagement();   // a file we cannot read is a fresh start, not a crash
            }
        }

        void Save()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var document = new XmlDocument();
                var element = document.CreateElement("ASSISTANT_ENGAGEMENT");
                _engagement.WriteTo(element);
                if (_hero.HasValue)
                    element.SetAttribute("HERO", _hero.Value == HollyHeroKind.Blonde ? "blonde" : "brunette");
                document.AppendChild(element);

                // The file is written beside the target first, so a failed write leaves the
                // previous file whole. A crash between the delete and the move leaves only the
                // .tmp.
                var temp = _path + ".tmp";
                document.Save(temp);
                if (File.Exists(_path)) File.Delete(_path);   // File.Move will not overwrite on this framework
                File.Move(temp, _path);
            }
            catch
            {
                // Losing a badge for a day is acceptable. Losing a feature is not, so this
                // never throws, and the feature works without it.
            }
        }
    }
}
