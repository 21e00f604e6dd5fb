using System;
using System.ComponentModel;
using System.Drawing;
using static CyleNia.TIProGUI.OddsMakerConfiguration;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.XML;
using FormencyColor = System.Drawing.Color;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// One strategy inside the V2 Multi-Strategy Window: its scan server
    /// configuration, plus the per-strategy settings kept beside it - its
    /// names, colours, whether it is switched on and its no-repeat interval.
    /// </summary>
    public sealed class MsStrategy : INotifyPropertyChanged
    {
        public MsStrategy(string config)
        {
            // A fresh random id for every instance, so a copy made by Duplicate never shares the
            // original's id; Load overwrites it with the saved one.
            Id = Guid.NewGuid().ToString("N");
            // Columns are stripped on the way in, so Config never carries display columns; links
            // and layouts keep columns separately and add them back when writing.
            Config = MsStrategyConfig.StripColumns(config);
            // A strategy always starts with optimizer settings, never null, marked as new.
            OddsMaker = new OddsMakerConfigMemento { isNew = true };
        }

        public string Id { get; set; }

        /* -------------------------------------------------------------- */
        /* Serialized form                                                */
        /* -------------------------------------------------------------- */

        /// <summary>
        /// The scan server configuration, with any display columns already
        /// stripped off.
        /// </summary>
        public string Config { get; private set; }

        /* -------------------------------------------------------------- */
        /* Per-strategy settings                                          */
        /* -------------------------------------------------------------- */

        /// <summary>
        /// The optimizer settings the strategy carries.
        /// </summary>
        public OddsMakerConfigMemento OddsMaker { get; set; }

        /// <summary>
        /// Replaces the configuration and forgets the name the server gave
        /// the old one.
        /// </summary>
        public void SetConfig(string config)
        {
            Config = MsStrategyConfig.StripColumns(config);
            // The server's name belonged to the old configuration, so it is dropped and Name falls
            // back to the label or the configuration's own name.
            _serverName = null;
            // Name and Subtitle are derived from Config, so listeners are told about both as well.
            Raise("Config");
            Raise(nameof(Name));
            Raise(nameof(Subtitle));
        }

        private string _label;
        private string _serverName;

        /// <summary>
        /// The user's alias for the strategy, trimmed; blank clears it.
        /// </summary>
        public string Label
        {
            get { return _label; }
            set
            {
                // Whitespace-only input is stored as null, never as "", so the label test
                // elsewhere only has to check for null or empty.
                string value2 = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                // A value that trims to the current label raises nothing, e.g. " Gap " when the
                // label is already "Gap".
                if (value2 == _label) return;
                _label = value2;
                Raise("Label");
                // Name and Subtitle both read the label, so a changed label must refresh them too.
                Raise(nameof(Name));
                Raise(nameof(Subtitle));
            }
        }

        /// <summary>
        /// The name the scan server has given the strategy.
        /// </summary>
        public string ServerName
        {
            get { return _serverName; }
            set
            {
                if (value == _serverName) return;
                _serverName = value;
                Raise("ServerName");
                Raise(nameof(Name));
                Raise(nameof(Subtitle));
            }
        }

        /// <summary>
        /// What the strategy is called anywhere it is shown: the label, else
        /// the server's name, else the name parsed out of the configuration.
        /// </summary>
        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(_label)) return _label;
                // A whitespace-only server name is passed over as if there were none.
                if (!string.IsNullOrWhiteSpace(_serverName)) return _serverName;

                string fromConfig = MsStrategyConfig.NameOf(Config);
                // Falls back to a fixed placeholder so the shown name is never blank.
                return fromConfig.Length > 0 ? fromConfig : "(Unnamed strategy)";
            }
        }

        /// <summary>
        /// The strategy's own name, shown beneath a label that replaces it.
        /// Blank while there is no label or it matches that name.
        /// </summary>
        public string Subtitle
        {
            get
            {
                // With no label the name already shows the strategy's own name, so there is
                // nothing to put beneath it.
                if (string.IsNullOrEmpty(_label)) return "";

                string other = !string.IsNullOrWhiteSpace(_serverName)
                    ? _serverName
                    : MsStrategyConfig.NameOf(Config);
                // A label equal to the underlying name would only repeat it, so the subtitle stays
                // blank.
                return other == _label ? "" : other;
            }
        }

        private FormencyColor _color = FormencyColor.Empty;

        /// <summary>
        /// Empty means "no colour chosen yet".
        /// </summary>
        public System.Drawing.Color Color
        {
            get { return _color; }
            set
            {
                if (value == _color) return;
                _color = value;
                Raise("Color");
                // HasColor and EffectiveText are both computed from the background colour.
                Raise(nameof(HasColor));
                Raise(nameof(EffectiveText));
            }
        }

        public bool HasColor { get { return !_color.IsEmpty; } }

        private System.Drawing.Color _textColor = System.Drawing.Color.Empty;

        /// <summary>
        /// The colour the strategy's own text is drawn in.
        ///
        /// Empty means the text follows the background.  Any other value is
        /// stored fully opaque.
        /// </summary>
        public System.Drawing.Color TextColor
        {
            get { return _textColor; }
            set
            {
                // Alpha is forced to 255, so two colours that differ only in alpha count as the
                // same and raise no change.
                FormencyColor stored = value.IsEmpty
                    ? FormencyColor.Empty
                    : FormencyColor.FromArgb(255, value.R, value.G, value.B);
                if (stored == _textColor) return;

                _textColor = stored;
                Raise("TextColor");
                Raise(nameof(EffectiveText));
            }
        }

        /// <summary>The colour the badge's text is drawn in.</summary>
        public FormencyColor EffectiveText
        {
            get
            {
                // Without a background there is no badge, so there is no badge text colour either.
                if (_color.IsEmpty) return FormencyColor.Empty;
                // With no chosen text colour, the ink the theme picks for the background is used.
                return _textColor.IsEmpty ? MsPalette.InkOn(_color) : _textColor;
            }
        }

        private bool _enabled = true;

        /// <summary>
        /// Whether the strategy is switched on.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                Raise("Enabled");
            }
        }

        private int? _repeatMinutes;

        /// <summary>
        /// This strategy's no-repeat interval in minutes, or null when none
        /// is set.
        /// </summary>
        public int? RepeatMinutes
        {
            get { return _repeatMinutes; }
            set
            {
                // Any value, including zero or a negative one, is stored as given; only null means
                // no interval.
                int? stored = value;
                if (stored == _repeatMinutes) return;
                _repeatMinutes = stored;

                Raise("RepeatMinutes");
                Raise(nameof(RepeatText));
            }
        }

        public string RepeatText
        {
            // Blank while no interval is set.
            get { return _repeatMinutes is int m ? AlertNoRepeat.Label(m) : ""; }
        }

        private int _alertCount;

        /// <summary>
        /// Alerts this strategy has produced.
        /// </summary>
        public int AlertCount
        {
            get { return _alertCount; }
            set
            {
                if (value == _alertCount) return;
                _alertCount = value;
                Raise("AlertCount");
            }
        }

        private string _status = "";

        /// <summary>
        /// The last status text shown for this strategy; never null.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                if (value == _status) return;
                // The comparison above runs before null is turned into "", so setting null while
                // the status is "" still raises a change.
                _status = value ?? "";
                Raise("Status");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public MsStrategy Duplicate()
        {
            // The new instance gets its own id. Fields are set directly so the copy raises no
            // change events while it is built, and AlertCount and Status start afresh.
            MsStrategy copy = new MsStrategy(Config)
            {
                OddsMaker = OddsMaker != null
                    ? (OddsMakerConfigMemento)OddsMaker.Clone()
                    : new OddsMakerConfigMemento { isNew = true },
                Origin = Origin,
                _label = _label,
                _serverName = _serverName,
                _color = _color,
                _textColor = _textColor,
                _enabled = _enabled,
                _repeatMinutes = _repeatMinutes
            };
            return copy;
        }

        public string Origin { get; set; } = "";
    }
}
