/*
 * Turns a channel link into a command: either a cloud call with a code, optional use case and
 * display name, a plain web link, or another tipro verb kept by its raw text. Parse reads the href
 * found in channel HTML, while Cloud and Link are also called directly by the JSON catalog reader,
 * which first normalises codes with CodeFor. Raw keeps the original href only for commands that
 * came from a tipro: address.
 */
using System;
using System.Web;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    public sealed class ChannelCommand
    {
        public ChannelCommandKind Kind { get; private set; }
        public string Code { get; private set; }
        public string Url { get; private set; }
        public string UseCase { get; private set; }
        public string Name { get; private set; }
        public string Raw { get; private set; }

        public static ChannelCommand Cloud(string code, string useCase = "", string name = "")
        {
            return new ChannelCommand { Kind = ChannelCommandKind.Cloud, Code = code ?? "", UseCase = useCase ?? "", Name = name ?? "", Raw = "" };
        }

        public static ChannelCommand Link(string url)
        {
            return new ChannelCommand { Kind = ChannelCommandKind.Link, Url = url ?? "", UseCase = "", Name = "", Raw = "" };
        }

        public static ChannelCommand Parse(string href)
        {
            if (string.IsNullOrWhiteSpace(href))
            {
                return null;
            }
            href = href.Trim();
            if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Direct web links keep Raw empty; only tipro: forms record the href.
                return Link(href);
            }
            if (!href.StartsWith("tipro:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string rest = href.Substring("tipro:".Length);
            while (rest.StartsWith("/"))
            {
                rest = rest.Substring(1);
            }
            int slash = rest.IndexOf('/');
            string verb = slash < 0 ? rest : rest.Substring(0, slash);
            string tail = slash < 0 ? "" : rest.Substring(slash + 1);
            if (string.Equals(verb, "link", StringComparison.OrdinalIgnoreCase))
            {
                var link = Link(tail);
                link.Raw = href;
                return link;
            }
            if (string.Equals(verb, "cloud", StringComparison.OrdinalIgnoreCase))
            {
                string[] tokens = tail.Split('/');
                string useCase = "";
                string name = "";
                // The first token is the code, so the scan starts at 1; the rest is read as "uc"
                // or "name" key/value pairs, matched case-sensitively, and unknown tokens are
                // skipped one at a time.
                for (int i = 1; i < tokens.Length; i++)
                {
                    if (tokens[i] == "uc" && i + 1 < tokens.Length)
                    {
                        useCase = HttpUtility.UrlDecode(tokens[i + 1]) ?? "";
                        i++;
                    }
                    else if (tokens[i] == "name" && i + 1 < tokens.Length)
                    {
                        name = HttpUtility.UrlDecode(tokens[i + 1]) ?? "";
                        i++;
                    }
                }
                var cloud = Cloud(tokens.Length > 0 ? tokens[0] : "", useCase, name);
                cloud.Raw = href;
                return cloud;
            }
            // Verbs other than link and cloud keep only the raw href and any use case.
            return new ChannelCommand { Kind = ChannelCommandKind.Other, Code = "", Url = "", UseCase = UseCaseOf(tail), Name = "", Raw = href };
        }

        /// <summary>
        /// Returns the URL-decoded part after the first "uc" whose value is not empty; "x/uc//uc/a"
        /// gives "a".
        /// </summary>
        private static string UseCaseOf(string rest)
        {
            string[] parts = rest.Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] == "uc" && parts[i + 1] != "")
                {
                    return HttpUtility.UrlDecode(parts[i + 1]) ?? "";
                }
            }
            return "";
        }

        /// <summary>
        /// Values already starting with "code=" or holding "://" past the first character pass
        /// through; anything else gains the prefix, so "ABC" becomes "code=ABC".
        /// </summary>
        public static string CodeFor(string bareCode)
        {
            if (string.IsNullOrWhiteSpace(bareCode))
            {
                return "";
            }
            string code = bareCode.Trim();
            if (code.StartsWith("code=", StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
            if (code.IndexOf("://", StringComparison.Ordinal) > 0)
            {
                return code;
            }
            return "code=" + code;
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case ChannelCommandKind.Cloud: return "cloud " + Code + (UseCase == "" ? "" : " (" + UseCase + ")");
                case ChannelCommandKind.Link: return "link " + Url;
                default: return "other " + Raw;
            }
        }
    }
}
