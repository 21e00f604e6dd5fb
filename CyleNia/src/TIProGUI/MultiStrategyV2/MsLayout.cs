/*
 * Turns a window's strategies into XML and back, and gathers strategies from whole saved layouts
 * as candidates for import. Save writes one STRATEGY node per strategy under a new STRATEGIES
 * node, leaving out optional settings that are unset, and Load reads them back, supplying defaults
 * for anything absent. Find walks every element carrying FORM_TYPE and hands each known window
 * type to its own reader. A V2 window's own nodes are read by Load, so Save and Load must keep the
 * same property names for that path to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static CyleNia.TIProGUI.OddsMakerConfiguration;
using CyleNia.XML;
using FormencyColor = System.Drawing.Color;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Saves and loads the window's strategies in a layout, and finds
    /// strategies held by other windows' saved layouts.
    /// </summary>
    public static class MsLayout
    {
        /// <summary>
        /// Writes the strategies under a STRATEGIES node of
        /// <paramref name="description"/>.
        /// </summary>
        public static void Save(XmlNode description, IEnumerable<MsStrategy> strategies)
        {
            XmlNode roots = XmlHelper.NewNode(description, "STRATEGIES");

            foreach (MsStrategy strategy in strategies)
            {
                XmlNode node = XmlHelper.NewNode(roots, "STRATEGY");

                // The new strategy's generated Id is written out, so the same strategy keeps its
                // identity across a save and load.
                XmlHelper.SetProperty(node, "ID", strategy.Id);
                XmlHelper.SetProperty(node, "CONFIG", strategy.Config);
                if (!string.IsNullOrEmpty(strategy.Label))
                {
                    XmlHelper.SetProperty(node, "LABEL", strategy.Label);
                }
                if (!string.IsNullOrWhiteSpace(strategy.ServerName))
                {
                    XmlHelper.SetProperty(node, "SERVER_NAME", strategy.ServerName);
                }
                // An uncoloured strategy writes no COLOR, and Load then leaves Color at its
                // default Empty, so "no colour chosen" survives the round trip.
                if (strategy.HasColor)
                {
                    XmlHelper.SetProperty(node, "COLOR", strategy.Color.ToArgb());
                }
                /* The text colour only beside a background, and only where
                   one was chosen. */
                if (strategy.HasColor && !strategy.TextColor.IsEmpty)
                {
                    XmlHelper.SetProperty(node, "TEXT_COLOR", strategy.TextColor.ToArgb());
                }
                // Written as the bool's text; Load reads it with a default of true, so a node
                // without ENABLED loads switched on.
                XmlHelper.SetProperty(node, "ENABLED", strategy.Enabled.ToString());

                // A null interval writes nothing; Load reads a missing value as -1 and turns any
                // negative back into null.
                if (strategy.RepeatMinutes is int repeat)
                {
                    XmlHelper.SetProperty(node, "REPEAT_MINUTES", repeat);
                }
                if (!string.IsNullOrEmpty(strategy.Origin))
                {
                    XmlHelper.SetProperty(node, "ORIGIN", strategy.Origin);
                }

                // ReadOddsMaker later looks for an ODDSMAKER node under this same STRATEGY node.
                strategy.OddsMaker?.Save(node);
            }
        }

        /// <summary>Reads the strategies written by <see cref="Save"/>.</summary>
        public static List<MsStrategy> Load(XmlNode description)
        {
            List<MsStrategy> result = new List<MsStrategy>();

            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(description, "STRATEGIES")))
            {
                string config = XmlHelper.Property(node, "CONFIG", "");
                // A node without a usable CONFIG is dropped, and the rest keep their saved order.
                if (string.IsNullOrWhiteSpace(config))
                {
                    continue;
                }

                MsStrategy strategy = new MsStrategy(config);

                string id = XmlHelper.Property(node, "ID", "");
                // The constructor has already given the strategy a fresh Id, which stays where the
                // saved ID is missing or empty.
                if (id.Length > 0)
                {
                    strategy.Id = id;
                }

                // The Label setter turns blank into null, so the "" default for a missing LABEL
                // clears the label.
                strategy.Label = XmlHelper.Property(node, "LABEL", "");
                string serverName = XmlHelper.Property(node, "SERVER_NAME", "");
                if (serverName.Length > 0)
                {
                    strategy.ServerName = serverName;
                }
                if (node.Attributes["COLOR"] != null)
                {
                    // The alpha is forced to 255 whatever the stored value held; the stored
                    // value's red, green and blue are kept.
                    strategy.Color = FormencyColor.FromArgb(255, FormencyColor.FromArgb(XmlHelper.Property(node, "COLOR", 0)));
                }
                if (node.Attributes["TEXT_COLOR"] != null)
                {
                    strategy.TextColor = FormencyColor.FromArgb(255,
                        FormencyColor.FromArgb(XmlHelper.Property(node, "TEXT_COLOR", 0)));
                }
                strategy.Enabled = XmlHelper.Property(node, "ENABLED", true);

                int repeat = XmlHelper.Property(node, "REPEAT_MINUTES", -1);
                strategy.RepeatMinutes = repeat < 0 ? null : (int?)repeat;

                strategy.Origin = XmlHelper.Property(node, "ORIGIN", "");
                strategy.OddsMaker = ReadOddsMaker(node);

                result.Add(strategy);
            }

            return result;
        }

        /// <summary>
        /// The optimizer settings stored under <paramref name="node"/>, or a
        /// new blank one where there is no ODDSMAKER node.
        /// </summary>
        public static OddsMakerConfigMemento ReadOddsMaker(XmlNode node)
        {
            // isNew stays true when no ODDSMAKER node exists; otherwise Load is given the
            // enclosing node, not the ODDSMAKER child.
            OddsMakerConfigMemento memento = new OddsMakerConfigMemento { isNew = true };
            if (XmlHelper.Node(node, "ODDSMAKER") != null)
            {
                memento.Load(node);
            }
            return memento;
        }

        /// <summary>
        /// Finds the strategies held by every alert window and multi strategy
        /// window in a layout, as candidates.  A non-empty
        /// <paramref name="label"/> is put in front of each one's source.
        /// </summary>
        public static List<MsCandidate> Find(XmlNode root, string label = "")
        {
            List<MsCandidate> candidates = new List<MsCandidate>();
            if (root == null)
            {
                return candidates;
            }

            // This XPath matches descendants at any depth, but not root itself, so windows nested
            // inside other elements are found too, in document order.
            foreach (XmlNode node in root.SelectNodes(".//*[@FORM_TYPE]"))
            {
                // The switch compares case-sensitively against the constants below, so any other
                // FORM_TYPE value is skipped.
                switch (XmlHelper.Property(node, "FORM_TYPE", ""))
                {
                    case ClassicAlertWindow:
                    case AlertWindowV2:
                        MsCandidate alert = FromAlertWindowNode(node,
                            XmlHelper.Property(node, "FORM_TYPE", "") == AlertWindowV2
                                ? "Alert Window v2"
                                : "Alert Window");
                        if (alert != null)
                        {
                            candidates.Add(alert);
                        }
                        break;

                    case ClassicMultiStrategyWindow:
                        // Each child of the classic window's STRATEGIES node is read on its own,
                        // and entries without a usable configuration are dropped.
                        foreach (XmlElement strategy in XmlHelper.Enum(
                            XmlHelper.Node(node, "STRATEGIES")))
                        {
                            MsCandidate candidate = FromClassicStrategyNode(strategy);
                            if (candidate != null)
                            {
                                candidates.Add(candidate);
                            }
                        }
                        break;

                    case MsLayout.MultiStrategyWindowV2:
                        // A V2 window stores its strategies the way Save writes them, so Load
                        // reads them, and they are turned back into candidates.
                        foreach (MsStrategy strategy in Load(node))
                        {
                            candidates.Add(FromStrategy(strategy, "Multi-Strategy Window v2"));
                        }
                        break;
                }
            }

            // With label "Layout A", a source "Alert Window" becomes "Layout A · Alert Window"; an
            // empty source becomes just "Layout A".
            if (!string.IsNullOrEmpty(label))
            {
                foreach (MsCandidate candidate in candidates)
                {
                    candidate.Source = label
                        + (candidate.Source.Length > 0 ? " · " + candidate.Source : "");
                }
            }

            return candidates;
        }

        private static MsCandidate FromAlertWindowNode(XmlNode window, string source)
        {
            string config = XmlHelper.Property(window, "CONFIG", "");
            // The stored configuration is split in two: the strategy without its display columns,
            // and the columns kept separately on the candidate.
            string base_ = MsStrategyConfig.StripColumns(config);
            if (string.IsNullOrWhiteSpace(base_))
            {
                return null;
            }

            OddsMakerConfigMemento maker = ReadOddsMaker(window);

            return new MsCandidate
            {
                Config = base_,
                Name = MsStrategyConfig.NameOf(base_),
                Columns = MsStrategyConfig.ColumnsOf(config),
                OddsMaker = maker,
                Source = source
            };
        }

        /// <summary>
        /// One entry of a classic Multi-Strategy Window's STRATEGIES, as a
        /// candidate.
        /// </summary>
        public static MsCandidate FromClassicStrategyNode(XmlNode strategy)
        {
            string config = XmlHelper.Property(strategy, "CONFIG", "");
            string base_ = MsStrategyConfig.StripColumns(config);
            if (string.IsNullOrWhiteSpace(base_))
            {
                return null;
            }

            // With neither attribute present both fall back to the plain black-on-white pair,
            // which FromClassic reads as no colour, so the candidate stays uncoloured.
            int foreground = XmlHelper.Property(strategy, "FORECOLOR", MsPalette.ClassicPlainForeground);
            int background = XmlHelper.Property(strategy, "BACKCOLOR", MsPalette.ClassicPlainBackground);
            OddsMakerConfigMemento maker = ReadOddsMaker(strategy);

            string name = XmlHelper.Property(strategy, "NAME", "");

            // A repeat interval is carried only in no-repeat mode, defaulting to 5 minutes when
            // REPEAT_INTERVAL is missing; otherwise RepeatMinutes stays null.
            bool noRepeat = XmlHelper.Property(strategy, "IN_NO_REPEAT_MODE", false);

            return new MsCandidate
            {
                Config = base_,
                Name = name.Length > 0 ? name : MsStrategyConfig.NameOf(base_),
                Columns = MsStrategyConfig.ColumnsOf(config),
                Color = MsPalette.FromClassic(foreground, background),
                TextColor = MsPalette.TextFromClassic(foreground, background),
                Disabled = XmlHelper.Property(strategy, "DISABLED", false),
                RepeatMinutes = noRepeat
                    ? (int?)XmlHelper.Property(strategy, "REPEAT_INTERVAL", 5)
                    : null,
                OddsMaker = maker,
                Source = "Multi-Strategy Window"
            };
        }

        /// <summary>
        /// The memento is passed by reference here; MsCandidate.ToStrategy clones it, so the
        /// strategy built later does not share it with the source strategy.
        /// </summary>
        public static MsCandidate FromStrategy(MsStrategy strategy, string source)
        {
            return new MsCandidate
            {
                Config = strategy.Config,
                Name = strategy.Name,
                Color = strategy.Color,
                TextColor = strategy.TextColor,
                Disabled = !strategy.Enabled,
                RepeatMinutes = strategy.RepeatMinutes,
                OddsMaker = strategy.OddsMaker,
                Source = source
            };
        }

        /// <summary>The first non-empty columns among the candidates, or "".</summary>
        public static string ColumnsOf(IEnumerable<MsCandidate> candidates)
        {
            // With no candidate carrying columns, FirstOrDefault yields null and the result falls
            // back to "".
            return candidates.Select(c => c.Columns)
                .FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? "";
        }

        /// <summary>
        /// The FORM_TYPE values of the windows strategies are read from.
        /// </summary>
        public const string ClassicAlertWindow = "ALERT_WINDOW";
        /// <summary>
        /// These must match the FORM_TYPE text in saved layouts exactly.
        /// </summary>
        public const string AlertWindowV2 = "ALERT_WINDOW_V2";
        public const string ClassicMultiStrategyWindow = "MULTI_STRATEGY_WINDOW";
        public const string MultiStrategyWindowV2 = "MULTI_STRATEGY_WINDOW_V2";
    }
}
