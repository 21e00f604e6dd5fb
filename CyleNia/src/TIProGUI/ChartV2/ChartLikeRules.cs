using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.ChartV2 {
    /// <summary>
    /// One symbol's answer to "are you liked?". Liked is read on its own and not from whether a
    /// date is on file.
    /// </summary>
    public sealed class ChartLikeStatus {
        /// <summary>
        /// Always upper case and never empty when it comes from Parse.
        /// </summary>
        public string Symbol = "";
        public bool Liked;
        /// <summary>
        /// Zero when the server sent no readable date. Liked may still be true then.
        /// </summary>
        public long LikedTimeT;
    }

    /// <summary>
    /// The rules behind the chart's like control that do not need the server:
    /// what the window asks with and what it reads back, so a test can pin them.
    /// </summary>
    public static class ChartLikeRules {
        /// <summary>
        /// One list, fixed. There is no list picker.
        /// </summary>
        public const string ListName = "My Liked";

        /// <summary>
        /// The whole request. Leaving out like is the whole of asking, so the term is only written
        /// when one is wanted.
        /// </summary>
        public static string Prototype(string symbol, bool? like) {
            // The symbol goes in as given, with no trimming or case change.
            string prototype = "symbol " + symbol;
            if (like != null) {
                prototype += " like " + (like.Value ? "1" : "0");
            }
            return prototype;
        }

        /// <summary>
        /// Null when the body is not one of these. The document is loaded whole, and a body that
        /// does not load comes back null.
        /// </summary>
        public static ChartLikeStatus Parse(byte[] body) {
            if (body == null) {
                return null;
            }
            XmlElement root;
            try {
                XmlDocument document = new XmlDocument();
                using (MemoryStream stream = new MemoryStream(body)) {
                    document.Load(stream);
                }
                root = document.DocumentElement;
            } catch (Exception) {
                return null;
            }
            // An answer of another type, or a body with no root element, is not a like status.
            if (root == null || root.GetAttribute("TYPE") != "heart_status") {
                return null;
            }
            // Upper-cased so IsFor and listeners compare like with like. A missing attribute reads
            // as empty and is turned away below.
            string symbol = root.GetAttribute("SYMBOL").Trim().ToUpperInvariant();
            if (symbol.Length == 0) {
                return null;
            }
            long likedDate;
            // A failed parse leaves likedDate at zero. It does not make the whole answer fail.
            long.TryParse(root.GetAttribute("LIKED_DATE").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out likedDate);
            return new ChartLikeStatus {
                Symbol = symbol,
                Liked = LikedFlag(root.GetAttribute("LIKED").Trim()),
                LikedTimeT = likedDate,
            };
        }

        /// <summary>
        /// Takes "true" or "false" in any case, or any whole number, where anything but 0 is liked.
        /// Empty or other text counts as not liked.
        /// </summary>
        static bool LikedFlag(string text) {
            bool asBool;
            if (bool.TryParse(text, out asBool)) {
                return asBool;
            }
            long asNumber;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out asNumber) && asNumber != 0;
        }

        /// <summary>
        /// The date the symbol was liked on is only named when there is one.
        /// </summary>
        public static string Tooltip(string symbol, bool liked, DateTime? likedAt) {
            if (!liked) {
                return "Like " + symbol + ": add it to My Liked Symbols";
            }
            // Formatted with the invariant culture, so the month name and AM/PM come out in
            // English whatever the machine's culture.
            string since = likedAt.HasValue
                ? " on " + likedAt.Value.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture) + " at " + likedAt.Value.ToString("h:mm:ss tt", CultureInfo.InvariantCulture)
                : "";
            return "Liked " + symbol + since + ". Click to take it out of My Liked Symbols";
        }

        /// <summary>
        /// Whether the answer is about this symbol, going by the symbol the server echoes.
        /// </summary>
        public static bool IsFor(ChartLikeStatus status, string symbol) {
            // Case does not matter here. A null status is never a match.
            return status != null && string.Equals(status.Symbol, symbol, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The one place "this symbol's like state changed" is announced to the windows in this process.
    /// </summary>
    public static class ChartLikeHub {
        public static event Action<ChartLikeStatus> Changed;

        public static void Announce(ChartLikeStatus status) {
            // Copied to a local first, so a handler taken off on another thread between the check
            // and the call does not leave a null to invoke.
            Action<ChartLikeStatus> handler = Changed;
            // A null status is dropped without a word, so listeners never get null.
            if (handler != null && status != null) {
                handler(status);
            }
        }
    }
}
