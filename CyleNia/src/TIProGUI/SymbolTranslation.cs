/*
 * Rewrites symbols with regex rules grouped under named symbol groups read from configuration.
 * LoadRules reads SYMBOL_TRANSLATION and takes, for each SYMBOL_GROUPS entry, a display name
 * (TEXT, or NAME when TEXT is empty) and two values. Rules[i] holds the PATTERN/REPLACEMENT pairs
 * under the node named by entry i's NAME. TranslateSymbol finds a group by display name and
 * applies the first of its rules matching "exchange:symbol". All state is static and shared; no
 * group is found until LoadRules has run, and each call replaces the previous groups.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class SymbolTranslation
    {
        public enum ExchangeList
        {
            Indices,
            NYSE,
            AMEX,
            CAV,
            OTC,
            PINK,
            CAT,
            NASD,
            ARCA,
            ALL,
            NULL
        }

        public struct SymbolTranslationArgs
        {
            /// <summary>
            /// Regex matched case-insensitively against "exchange:symbol"; Replacement may use
            /// substitutions such as $1.
            /// </summary>
            public string Pattern;
            public string Replacement;
        }

        private static List<XmlNode> _appConfig;
        /// <summary>
        /// Index i of SymbolGroupNames, AltMethodValues, CutOffValues and Rules all describe the
        /// same group.
        /// </summary>
        public static List<string> SymbolGroupNames = new List<string>();
        /// <summary>
        /// Filled from ALT_METHOD_CHECKED, with -1 passed as the default argument; CutOffValues
        /// does the same with CUTOFF_CHECKED.
        /// </summary>
        public static List<int> AltMethodValues = new List<int>();
        public static List<int> CutOffValues = new List<int>();
        private static int _numberSymbolGroups = 0;

        /// <summary>
        /// Scratch struct reused for every rule; Add stores a copy, so later overwrites do not
        /// alter stored rules.
        /// </summary>
        public static SymbolTranslationArgs NewRule;
        public static List<SymbolTranslationArgs>[] Rules;

        public static string TranslateSymbol(string GroupName, string Symbol, string Exchange, bool alternateMethod)
        {
            string newSymbol = Symbol;
            string qualifiedSymbol = Exchange + ":" + Symbol;

            // Unless alternateMethod is set, the output is lowercase even when no rule matches:
            // "IBM" with no rule returns "ibm". Matching ignores case either way.
            if (!alternateMethod)
            {
                //this makes sure the symbol and qualified symbol are lowercase, in this way
                //we will no longer have case sensitivity issues with the translations
                newSymbol = newSymbol.ToLower();
                qualifiedSymbol = qualifiedSymbol.ToLower();
            }

            // The lookup uses the display name (TEXT when present), not NAME, and compares
            // exactly; an unknown group returns the symbol unchanged apart from lowercasing.
            int index = SymbolGroupNames.IndexOf(GroupName);

            if (index == -1)
            {
                return newSymbol;
            }

            if (Rules[index].Count > 0)
            {
                foreach (SymbolTranslationArgs item in Rules[index])
                {
                    try
                    {
                        if (Regex.IsMatch(qualifiedSymbol, item.Pattern, RegexOptions.IgnoreCase))
                        {
                            // The first matching rule wins. Replacement runs on the qualified
                            // string, so the exchange prefix stays unless the pattern consumes it:
                            // "^nyse:(.*)$" with "$1" turns "nyse:ibm" into "ibm".
                            newSymbol = Regex.Replace(qualifiedSymbol, item.Pattern, item.Replacement, RegexOptions.IgnoreCase);
                            break;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A rule that throws, such as one with an invalid pattern, is passed over
                        // and the next rule is tried.
                        string msg = ex.StackTrace;
                    }
                }
            }

            return newSymbol;
        }

        public static void LoadRules(List<XmlNode> appConfig)
        {
            _appConfig = XmlHelper.Node(appConfig, "SYMBOL_TRANSLATION");

            List<string> xmlGroupName = new List<string>();
            // Everything is reset, so a repeated call replaces the earlier groups instead of
            // appending to them.
            _numberSymbolGroups = 0;
            SymbolGroupNames.Clear();
            AltMethodValues.Clear();
            CutOffValues.Clear();

            foreach (XmlElement gr in XmlHelper.Enum(XmlHelper.Node(
                _appConfig, "SYMBOL_GROUPS")))
            {
                xmlGroupName.Add(XmlHelper.Property(gr, "NAME"));
                if (string.IsNullOrEmpty(XmlHelper.Property(gr, "TEXT")))
                {
                    SymbolGroupNames.Add(XmlHelper.Property(gr, "NAME"));
                }
                else
                {
                    SymbolGroupNames.Add(XmlHelper.Property(gr, "TEXT"));
                }
                AltMethodValues.Add(XmlHelper.Property(gr, "ALT_METHOD_CHECKED", -1));
                CutOffValues.Add(XmlHelper.Property(gr, "CUTOFF_CHECKED", -1));
                _numberSymbolGroups++;
            }

            Rules = new List<SymbolTranslationArgs>[_numberSymbolGroups];
            int num_te = 0;
            int index = 0;

            foreach (string gr in xmlGroupName)
            {
                // Every group gets a list even when it has no rules, so TranslateSymbol can read
                // Count without a null check.
                Rules[index] = new List<SymbolTranslationArgs>();
                index++;
                
                foreach (XmlElement te in XmlHelper.Enum(XmlHelper.Node(
                    _appConfig, gr)))
                {
                    NewRule.Pattern = "";
                    NewRule.Replacement = "";
                    
                    string pattern = XmlHelper.Property(te, "PATTERN");
                    string replacement = XmlHelper.Property(te, "REPLACEMENT");

                    // An entry where either value comes back null is skipped; empty strings are
                    // still stored.
                    if ((pattern != null) && (replacement != null))
                    {
                        NewRule.Pattern = pattern;
                        NewRule.Replacement = replacement;
                        // num_te equals index − 1 here, so the rule lands in the list created for
                        // this group.
                        Rules[num_te].Add(NewRule);
                    }
                }
                
                num_te++;
            }
        }
    }
}
