/*
 * Turns an alert's encoded key=value description into display text. FormatAltDescription parses
 * the encoded string into a NameValueCollection and takes a template from the alert code's node in
 * the ALERTS section of GuiEnvironment.XmlConfig. For some codes it then picks a variant template
 * by message id, or rewrites values, based on the parsed fields or the quality string.
 * InsertValues finally swaps each {key} token for its value, with RelativeTime, PercentToString
 * and ConvertMdyString shaping durations, percents and dates along the way. The RowData overload
 * pulls the fields from an alert row and falls back to the row's plain description if any step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Web;
using System.Xml;
using CyleNia.MiscSupport;

using CyleNia.XML;
using CyleNia.ZenbeLio;
using System.Globalization;


namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Work in progress class for alert handliing.
    /// </summary>
    public class DescriptionFormatter
    {
        /// <summary>
        /// Static, so one table is shared by every instance; DescriptionDefinition hands out the
        /// stored inner dictionary itself, so a caller's changes to it are seen by later callers.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> _descriptionDefinitions =
            new Dictionary<string, Dictionary<string, string>>();

        public DescriptionFormatter()
        {

        }

        /// <summary>
        /// Grabs the description format for the alert
        /// </summary>
        /// <param name="alertCode"></param>
        /// <returns></returns>
        public Dictionary<string, string> DescriptionDefinition(string alertCode)
        {
            // An unknown code gets a new empty dictionary that is not stored, so changes to it are
            // lost.
            if (_descriptionDefinitions.ContainsKey(alertCode))
                return _descriptionDefinitions[alertCode];
            else
                return new Dictionary<string, string>();
        }

        /// <summary>
        /// Utility function like other HTTP library functions, basically takes a string with &
        /// seperated key=value pairs within and returns their values as a named NameValueCollection
        /// http://msdn.microsoft.com/en-us/library/system.collections.specialized.namevaluecollection.aspx 
        /// </summary>
        /// <param name="encodedDescription"></param>
        /// <returns></returns>
        public static NameValueCollection ParseEncodedDescription(string encodedDescription)
        {
            // ParseQueryString URL-decodes the pairs. Looking up a missing key returns null, which
            // every messageData[...] != null and == null test below relies on. A key that appears
            // twice reads back as its values joined by commas.
            return HttpUtility.ParseQueryString(encodedDescription);
        }

        public string GetDescriptionTemplate(string alertCode, string messageId)
        {
            // The template is the TEXT property of the messageId child (for example DEFAULT or
            // FOLLOWTHROUGH) under the alert code's node inside ALERTS.
            List<XmlNode> alertNodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), alertCode);
            return XmlHelper.PropertyForCulture(XmlHelper.Node(alertNodes, messageId), "TEXT", "");
        }

        public int GetDefinitionCount(string alertCode)
        {
            // The alert node is looked up three times, once for each test and once for the count.
            // The result is 0 when the selected node is null or has no children.
            if (XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), alertCode)) != null &&
                XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), alertCode)).HasChildNodes)
            {
                return XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), alertCode)).ChildNodes.Count;
            }
            return 0;
        }

        /// <summary>
        /// Checks if the description has a current definition format
        /// </summary>
        /// <param name="alertCode"></param>
        /// <returns></returns>
        public bool HasDefinition(string alertCode)
        {
            // Only the existence of the alert's node under ALERTS is checked, not any of its
            // message templates.
            if (XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), alertCode) == null)
                return false;
            else
                return true;
        }
        
        /// <summary>
        /// Takes the alert RowData object instead of just the encoded description
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns></returns>
        public string FormatAltDescription(RowData rowData)
        {
            // Declared outside the try block so the value read inside it stays in scope for the
            // rest of the method.
            string encodedDescription = "";
            try
            {
                // The ALT_DESCRIPTION field holds the encoded key=value form that the other
                // overload parses.
                encodedDescription = rowData.GetAsString(CommonAlertFields.ALT_DESCRIPTION, "");
                
                // The alert type and quality string are read from the same row, each with ""
                // passed as the second argument.
                return FormatAltDescription(CommonAlertFields.GetAlertType(rowData, ""), encodedDescription, CommonAlertFields.GetQualityString(rowData, ""));
            }
            catch
            {
                // Any exception from reading the row or formatting it yields the unformatted
                // DESCRIPTION field instead.
                return rowData.GetAsString(CommonAlertFields.DESCRIPTION, "");
            }
        }

        /// <summary>
        /// The main formatting function for alert descriptions
        /// </summary>
        /// <param name="alertCode"></param>
        /// <param name="encodedDescription"></param>
        /// <param name="quality"></param>
        /// <returns></returns>
        public string FormatAltDescription(string alertCode, string encodedDescription, string quality)
        {
            //defining the dictionary for the specific alert type
            DescriptionDefinition(alertCode);
            //This is the actual received description from the server, stored in an easier to deal with format
            NameValueCollection messageData = ParseEncodedDescription(encodedDescription);

            //This holds the format description of the alert language, with {token} code replacements within
            string descriptionTemplate = GetDescriptionTemplate(alertCode, "DEFAULT");
            
            // An alert with no child definitions returns an empty string before any fallback text
            // is built, so callers get "" rather than the raw code and payload.
            if (GetDefinitionCount(alertCode) == 0)
            {
                return "";
            }

            //our base output string, a mere fallback if the alert language definitions fail
            string outgoingDescription = alertCode + ": " + encodedDescription;

            // When DEFAULT has no text, the "CODE: payload" fallback stays in place unless a
            // branch below picks another template.
            if (descriptionTemplate != "")
            {
                //update output string to read from the translation definitions
                outgoingDescription = descriptionTemplate;
            }

            //****************************************
            //This is the page where we do alert description post processing on a custom basis
            //others things might happen in the middle of here
            //****************************************

            //changing the order of mdy to fit regional standards
            if (messageData["mdy"] != null)
                messageData["mdy"] = ConvertMdyString(messageData["mdy"]);

            //for codeblock alerts, we need to specify how far into the pattern we are, 1 leg deep is a break of pattern formation, 2 legs deep means there's follow-through and 3 or above means significant follow-through
            if (messageData["l"] != null && Regex.IsMatch(alertCode, @"^CB[OD]\d{1,3}"))
            {
                // Examples: l=2 selects FOLLOWTHROUGH and l=5 selects SIGNIFICANTFOLLOWTHROUGH. A
                // parsed value of 0 or less matches no case and keeps the template chosen earlier.
                // The regex is anchored only at the start, so any code beginning with CBO or CBD
                // followed by digits takes this branch.
                int legLength = 1;
                ServerFormats.TryParse(messageData["l"], out legLength);
         
                // The l=1 case restores the DEFAULT text itself, even when that text is empty,
                // rather than the "CODE: payload" fallback.
                if (legLength == 1)
                    outgoingDescription = descriptionTemplate;
                else if (legLength == 2)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "FOLLOWTHROUGH");
                else if (legLength > 2)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "SIGNIFICANTFOLLOWTHROUGH");
                
            }
            //for consolidation alerts
            else if (alertCode == "C")
            {
                //for descriptions where the strong flag is enabled
                
                if (messageData["sc"] == "1")
                {
                    //for descriptions where the value is negative
                    if (messageData["chg"] == "-1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "STRONGIMPROVING");
                    else if (messageData["chg"] == "1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "STRONGDECAYING");
                    else
                        outgoingDescription = GetDescriptionTemplate(alertCode, "STRONGDEFAULT");
                }
                else
                {
                    // Without the strong flag, a chg value other than -1 or 1 leaves the DEFAULT
                    // template in place.
                    if (messageData["chg"] == "-1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "IMPROVING");
                    else if (messageData["chg"] == "1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "DECAYING");
                }
            }
            //for grand double/triple/quadruple alerts
            else if (alertCode == "GDBOT" || alertCode == "GDTOP")
            {
                // Other counts fall back to the raw count text. If "count" is absent, countlabel
                // is stored as null.
                int matches = 0;
                ServerFormats.TryParse(messageData["count"],out matches);
                // The labels come from ALERTS/COMMON, so every code in this branch shares them.
                // For example, count=3 makes {countlabel} read the TRIPLE text.
                if (matches == 2)
                    messageData["countlabel"] = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON"), "DOUBLE"), "TEXT", "***");
                else if (matches == 3)
                    messageData["countlabel"] = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON"), "TRIPLE"), "TEXT", "***");
                else if (matches == 4)
                    messageData["countlabel"] = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON"), "QUADRUPLE"), "TEXT", "***");
                else
                    messageData["countlabel"] = messageData["count"];
            }
            //for high range bar alerts
            else if (messageData["m"] != null && alertCode == "HRV")
            {
                // Only m=2 and m=3 change the template; any other value keeps DEFAULT.
                int moveSetting = 1;
                ServerFormats.TryParse(messageData["m"], out moveSetting);
                
                if (moveSetting == 2)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "VERYHIGHRELATIVE");
                else if (moveSetting == 3)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "HIGHRELATIVE");     
            }
            //for doji alerts
            else if (Regex.IsMatch(alertCode, @"^DOJ\d{1,2}$"))
            {
                // The style letters are matched exactly, so an uppercase letter or a missing "st"
                // keeps DEFAULT.
                string currentReport = messageData["st"];
                
                if (currentReport == "l")
                    outgoingDescription = GetDescriptionTemplate(alertCode, "LONGLEGGED");
                else if (currentReport == "d")
                    outgoingDescription = GetDescriptionTemplate(alertCode, "DRAGONFLY");
                else if (currentReport == "g")
                    outgoingDescription = GetDescriptionTemplate(alertCode, "GRAVESTONE");
            }
            //overcoming alerts with additional data
            else if (alertCode == "NLP" || alertCode == "NLPF" || alertCode == "NHP" || alertCode == "NHPF")
            {
                // Only the presence of "p" matters here; its value is inserted later through a {p}
                // token if the template has one.
                if (messageData["p"] != null)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "WITHNEXT");
            }
            //for inside bar testing alerts, with quality enabled
            else if (Regex.IsMatch(alertCode, @"^NR7_\d{1,2}$"))
            {
                // The quality string comes from the caller, not from the encoded description.
                int qualityVal = 0;
                ServerFormats.TryParse(quality, out qualityVal);
                // Quality 2 or more copies the raw quality text into messageData so a {quality}
                // token is filled during the key loop in InsertValues. Lower values keep DEFAULT.
                if (qualityVal > 1)
                {
                    messageData["quality"] = quality;
                    outgoingDescription = GetDescriptionTemplate(alertCode, "WITHQUALITY");
                }
                
            }
            //for earnings alerts with extended description information
            else if (Regex.IsMatch(alertCode, @"^PE[DU]\d{1,2}$"))
            {
                // The value of "d" is rendered later by InsertValues as a relative time such as "3
                // hours".
                if (messageData["d"] != null)
                    outgoingDescription = GetDescriptionTemplate(alertCode, "PREVIOUSLY_REPORTED");

                
            }
            //breakout alert
            else if (alertCode == "BP")
            {
                // Without "e", each t value is tested separately. Since t holds one string, at
                // most one test matches, and an unmatched t keeps DEFAULT.
                if (messageData["e"] == null)
                {
                    //normal breakout alerts
                    if (messageData["t"] == "between")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "BETWEEN");
                    // Separate if statements rather than else-if, but each compares against a
                    // different literal, so the result is the same.
                    if (messageData["t"] == "above")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "ABOVE");
                    // The comparison is ordinal and case-sensitive, so "Below" would not match.
                    if (messageData["t"] == "below")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "BELOW");
                    // The ask and bid cases map to the AT_ASK and AT_BID templates.
                    if (messageData["t"] == "ask")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "AT_ASK");
                    // If no value matches, the DEFAULT template chosen before the branch stays in
                    // effect.
                    if (messageData["t"] == "bid")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "AT_BID");
                }
                else
                {
                    //exchange breakout alert (overwrites)
                    if (messageData["t"] == "between")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE_BETWEEN");
                    else if (messageData["t"] == "above")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE_ABOVE");
                    else if (messageData["t"] == "below")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE_BELOW");
                    else if (messageData["t"] == "ask")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE_AT_ASK");
                    else if (messageData["t"] == "bid")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE_AT_BID");
                    else
                        outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE");
                }
            }
            //quarterly gap alerts with quality enabled
            else if (alertCode == "GDR" || alertCode == "GUR")
            {
                // The "c" value is rewritten in place before InsertValues runs.
                if (messageData["c"] != null)
                {
                    // Example: c=0.5 becomes "+0.5", c=-1.234 becomes "-1.23", and c=0 becomes "0"
                    // with no plus sign, because only values above zero get one.
                    double val = 0;
                    ServerFormats.TryParse(messageData["c"], out val);
                    // Formatted before the sign is added, so the text follows the current
                    // culture's decimal separator.
                    string percent = PercentToString(val);
                    
                    // Negative values already carry their minus sign from ToString.
                    if (val > 0)
                        messageData["c"] = "+" + percent;
                    else
                        messageData["c"] = percent;

                    // WITH_CONTINUATION is chosen whenever "c" is present, whatever its value.
                    outgoingDescription = GetDescriptionTemplate(alertCode, "WITH_CONTINUATION");
                }

            }
            //large print alerts
            else if (alertCode == "LAS" || alertCode == "LBS")
            {
                //both size and print enabled
                if (messageData["si"] == "1")
                {
                    // A dropping price is tested before a rising one, so when both flags are 1 the
                    // DROPPING template wins.
                    if(messageData["pd"]=="1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "SIZE_INCREASING_PRICE_DROPPING");
                    else if (messageData["pr"] == "1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "SIZE_INCREASING_PRICE_RISING");
                    else
                        outgoingDescription = GetDescriptionTemplate(alertCode, "SIZE_INCREASING");
                }
                //just print enabled
                else
                {
                    // Without si=1 and with neither price flag set, the DEFAULT template stays.
                    if (messageData["pd"] == "1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "PRICE_DROPPING");
                    else if (messageData["pr"] == "1")
                        outgoingDescription = GetDescriptionTemplate(alertCode, "PRICE_RISING");
                }
            }
            //rugby / trampoline alerts
            else if (Regex.IsMatch(alertCode, @"^[RG]BR\d{1,2}$"))
            {
                // Two separate if statements on the same key. Only one can match, and any other m
                // value keeps DEFAULT.
                if (messageData["m"] == "hl")
                    outgoingDescription = GetDescriptionTemplate(alertCode, "EXTRA");
                // The value "b" is mapped to the BOTH template.
                if (messageData["m"] == "b")
                    outgoingDescription = GetDescriptionTemplate(alertCode, "BOTH");
            }
            else
            {
                // Only the RUN/RDN check sits inside this null test. The RUC through FGDR chain
                // below runs whether or not "l" is present.
                if (messageData["l"] != null)
                {
                    //RSI descriptions

                    if (alertCode == "RUN" || alertCode == "RDN")
                    {
                        // Example: l=3 selects VERYQUICKLY. Values outside 1 to 4 keep the
                        // template chosen earlier.
                        int legnum = 1;
                        ServerFormats.TryParse(messageData["l"], out legnum);
                        // Choosing DEFAULT explicitly for l=1 replaces the "CODE: payload"
                        // fallback only if DEFAULT has text.
                        if (legnum == 1)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "DEFAULT");
                        else if (legnum == 2)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "QUICKLY");
                        else if (legnum == 3)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "VERYQUICKLY");
                        else if (legnum == 4)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "EXTREMELYQUICKLY");
                    }
                }

                    // Runs for every code that reaches the final else, including RUN and RDN,
                    // which match none of these tests.
                    if (alertCode == "RUC" || alertCode == "RDC")
                    {
                        // Only the presence of "br" is tested; its value is not read here.
                        if (messageData["br"] != null)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "BRISKLY");

                    }
                    //Trespass alert
                    else if (alertCode == "TRA" || alertCode == "TRB")
                    {
                        // The exchange variants apply whenever "ex" is present; "c" then picks
                        // between the counted and plain forms.
                        if (messageData["ex"] == null)
                        {
                            // A plain description with no "c" is also set explicitly back to
                            // DEFAULT.
                            if (messageData["c"] != null)
                                outgoingDescription = GetDescriptionTemplate(alertCode, "TIMES");
                            else
                                outgoingDescription = GetDescriptionTemplate(alertCode, "DEFAULT");
                        }
                        else
                        {
                            // With "ex" present, "c" selects EXCHANGETIMES; otherwise the plain
                            // EXCHANGE template is used.
                            if (messageData["c"] != null)
                                outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGETIMES");
                            else
                                outgoingDescription = GetDescriptionTemplate(alertCode, "EXCHANGE");
                        }
                    }
                    //Trespass short alert
                    else if (alertCode == "TRAS" || alertCode == "TRBS")
                    {
                        // The short-sale codes have no exchange variant, so only "c" decides the
                        // template.
                        if (messageData["c"] != null)
                            outgoingDescription = GetDescriptionTemplate(alertCode, "TIMES");
                        else
                            outgoingDescription = GetDescriptionTemplate(alertCode, "DEFAULT");
                    }
                    //Volume Alerts
                    else if (alertCode == "VDD" || alertCode == "VDU")
                    {
                        // A plain string comparison, so an empty or unparsed quality string also
                        // counts as nonzero and selects PERCENT.
                        if (quality != "0")
                            outgoingDescription = GetDescriptionTemplate(alertCode, "PERCENT");
                    }
                    //Volume Alerts continued - formats our quality string to look a little nicer, nothing is actually rounded or changed
                    else if (alertCode == "VS1")
                    {
                        // Example: quality "0.456" becomes 45.6, is rounded to 46, and becomes
                        // "46". The changed local quality is what later fills {quality}. Only the
                        // quality value changes, not the template.
                        double qualitySpeed =0;
                        // If parsing fails, quality is passed on unchanged.
                        if (ServerFormats.TryParse(quality, out qualitySpeed))
                        {
                            // The value is scaled by 100 and rounded to a whole number before
                            // formatting.
                            qualitySpeed = Math.Round(qualitySpeed*100 ,0);
                            // PercentToString is given a whole number, so the result has no
                            // decimal part.
                            quality = PercentToString(qualitySpeed);
                        }
                    }
                    else if (alertCode == "FGUR" || alertCode == "FGDR")
                    {
                        // Example: quality "1.2345" is stored into "p" as 1.23, written with the
                        // current culture's decimal separator.
                        double num =0;
                        ServerFormats.TryParse(quality, out num);
                        // The value is rounded to two decimal places before it is written back.
                        num = Math.Round(num, 2);
                        // The value is written to "p" so a {p} token receives it during
                        // InsertValues.
                        messageData["p"] = num.ToString();
                    }
                
            }
                
            //****************************
            //This next function takes our newly set template and drops in the variables we've stored
            //****************************
            outgoingDescription = InsertValues(outgoingDescription, messageData, quality);

            // The presence of a SHOW_ALT_DEBUG node under ALERTS/COMMON is enough; its content is
            // not read.
            bool showAltDebug = (XmlHelper.Node(XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON")), "SHOW_ALT_DEBUG") != null);
            
            // Example: "Some text -> (HRV:m=2&x=5)". The raw encoded description is appended after
            // the tokens have been filled.
            if (XmlHelper.Node(XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON")), "SHOW_ALT_DEBUG") != null)
                outgoingDescription = outgoingDescription + " -> (" + alertCode + ":" + encodedDescription + ")";

            // The result may still contain {tokens} for keys the message did not carry;
            // FormatApplied detects this.
            return outgoingDescription;

        }

        /// <summary>
        /// Reorders an "a/b/c" month/day/year string for cultures whose month-day pattern starts
        /// with the day.
        /// </summary>
        private string ConvertMdyString(string dateString)
        {
            // Starts as the input so every path that does not reorder returns it unchanged.
            string outgoingDateString = dateString;

            // Any exception, such as an empty MonthDayPattern making Substring throw, is swallowed
            // and the input comes back as it was.
            try
            {
                // Uses the current thread culture, so the output depends on the user's regional
                // settings.
                DateTimeFormatInfo dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
                
                // Only the first character of the month-day pattern is checked.
                string customMonthDayPattern = dateTimeFormat.MonthDayPattern;
                // The separator is taken from the culture for the rebuilt string, while the input
                // is always split on '/'.
                string separator = dateTimeFormat.DateSeparator;
                // Cultures whose month-day pattern starts with 'd' get the first two parts
                // swapped; all others return the input as it is.
                if (customMonthDayPattern.Substring(0, 1).Equals("d"))    
                {
                   // The input is split on '/' into its parts.
                   string[] dateArr = dateString.Split('/');
                   // Strings without exactly three parts are left alone.
                   if(dateArr.Length==3)
                   {
                       // Example: with separator "." the input "A/B/C" becomes "B.A.C"; the year
                       // part stays last.
                       outgoingDateString = dateArr[1] + separator + dateArr[0] + separator + dateArr[2];
                   }
                }
            }
            catch
            {
                
            }

            // Returns the reordered string, or the original when no reordering applied.
            return outgoingDateString;
        }

        /// <summary>
        /// Takes the template from the XML file and inserts values wherever there's a matching named {token} for it
        /// </summary>
        /// <param name="template"></param>
        /// <param name="messageData"></param>
        /// <param name="quality"></param>
        /// <returns></returns>
        public string InsertValues(string template, NameValueCollection messageData, string quality)
        {
            // Strings are immutable, so each Replace returns a new string that is reassigned here.
            string returnString = template;

            // Enumerating a NameValueCollection yields its keys; each key's value replaces every
            // "{key}" occurrence. A value that itself contains "{...}" can be replaced again by a
            // later key.
            foreach (string key in messageData)
            {
                // The indexer returns the value stored for this key.
                string valueToInsert = messageData[key];

                // Example: sh=12345 becomes "12,345" under an en-US culture, since N0 uses the
                // culture's group separator.
                if (key == "sh" || key == "v")
                {
                    // Share and volume counts go through an int, so they are grouped with no
                    // decimal places.
                    int num = 0;
                    ServerFormats.TryParse(valueToInsert,out num);
                    // The N0 format adds the culture's group separators.
                    valueToInsert = string.Format("{0:N0}",num);
                }
                else if (key == "d" || key == "d1" || key == "d2")
                {
                    // Durations are read in seconds. For example, d=125 renders as "2 minutes 5
                    // seconds".
                    int dur = 0;
                    ServerFormats.TryParse(valueToInsert, out dur);
                    // RelativeTime takes the absolute value, so negative durations render the same
                    // as positive ones.
                    valueToInsert = RelativeTime(dur);                
                }
                    // Every key's value is substituted, including keys that are not formatted
                    // above.
                    returnString = returnString.Replace("{" + key + "}", valueToInsert);
            }


            // Runs after the key loop, so a "quality" key already placed in messageData (as the
            // NR7 branch does) wins over this parameter.
            if (returnString.Contains("{quality}"))
                returnString = returnString.Replace("{quality}", quality);

            // The currency symbol is looked up only when the token appears in the template.
            if (returnString.Contains("{currency}"))
            {
                // The symbol comes from the ODDSMAKER/PHRASES section with "***" passed as the
                // third argument, unlike the ALERTS lookups.
                string currencySymbol = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ODDSMAKER"), "PHRASES"), "CURRENCY_SYMBOL"), "TEXT", "***");
                returnString = returnString.Replace("{currency}", currencySymbol);
            }
            // Returns the template with every known token filled in.
            return returnString;
        }

        /// <summary>
        /// Takes a time in seconds and returns a read-able description
        /// </summary>
        /// <param name="duration"></param>
        /// <returns></returns>
        public string RelativeTime(int duration)
        {
            // Negative and positive durations format alike. Math.Abs throws OverflowException for
            // int.MinValue.
            duration = Math.Abs(duration);

            // Each branch below sets this text, so the empty value is never returned.
            string outText = "";
            // The day format starts at 25 hours, so durations up to then keep the hour format.
            // Example: 88200 s (24.5 h) becomes "24 hours 30 minutes".
            if (duration >= 1 * 24 * 60 * 60 + 60 * 60)
            {
                // Example: 90000 s gives 91800 / 3600 = 25 hours, so 1 day and 1 hour left over,
                // giving "1 day 1 hour".
                int hours = (duration + 30 * 60) / (60 * 60); // round to nearest hour
                // Integer division gives whole days.
                int days = hours / 24;
                // Integer remainder gives the hours left over after whole days.
                int hoursLeft = hours % 24;
                // Singular "day" only for exactly one day.
                if (days == 1)
                    outText = "1 day";
                else
                    outText = days + " days";

                // A remainder of zero hours adds nothing, so 48 hours reads "2 days".
                if (hoursLeft > 1)
                {
                    // The hour count is added only when more than one hour is left over.
                    outText += " ";
                    // The number of remaining hours.
                    outText += hoursLeft;
                    // The plural unit follows the number.
                    outText += " hours";
                }
                else if (hoursLeft == 1)
                    outText += " 1 hour";
            }
            else if (duration >= 1 * 60 * 60 + 30 * 60)
            {
                // Adding 30 before integer division rounds to the nearest minute.
                int minutes = (duration + 30) / 60; // round to nearest minute
                // Integer division gives whole hours.
                int hours = minutes / 60;
                // Integer remainder gives the minutes left over.
                int minutesLeft = minutes % 60;
                // Singular "hour" only for exactly one hour.
                if (hours == 1)
                    outText = "1 hour";
                else
                    outText = hours + " hours";

                // A remainder of zero minutes adds nothing.
                if (minutesLeft > 1)
                {
                    // The minute count is added only when more than one minute is left over.
                    outText += " ";
                    // The number of remaining minutes.
                    outText += minutesLeft;
                    // The plural unit follows the number.
                    outText += " minutes";
                }
                else if (minutesLeft == 1)
                    outText += " 1 minute";
            }
            else if (duration >= 1 * 60 + 30)
            {
                // Unlike the branches above, seconds are not rounded; integer division truncates.
                int minutes = duration / 60;
                // The seconds left over after whole minutes.
                int seconds = duration % 60;
                // Singular "minute" only for exactly one minute.
                if (minutes == 1)
                    outText = "1 minute";
                else
                    outText = minutes + " minutes";

                // A remainder of zero seconds adds nothing.
                if (seconds > 1)
                {
                    // The seconds count is added only when more than one second is left over.
                    outText += " ";
                    // The number of remaining seconds.
                    outText += seconds;
                    // The plural unit follows the number.
                    outText += " seconds";
                }
                else if (seconds == 1)
                    outText += " 1 second";
            }
            else if (duration > 1)
                outText = duration + " seconds";
            else if (duration == 1)
                outText = "1 second";
            else
                outText = "less than one second";

            // Returns the formatted duration text.
            return outText;
        }


        /// <summary>
        /// Converts a double (percent) into its decimal notation
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private string PercentToString(double number)
        {
            // The current culture's decimal separator is what the trimming loop looks for.
            var sep = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            string newVal;


            // Example: 3.14159 rounds to 3.14 and 3.1416. Those differ, so the four-place text
            // "3.1416" is returned. For 12.5 both roundings are equal and "12.5" comes back.
            var shortNum = Math.Round(number, 2);
            var longNum = Math.Round(number, 4);

            // Up to two decimals need no trimming; the "0.##" format drops trailing zeros itself.
            if (longNum == shortNum)
                return shortNum.ToString("0.##");
            
            // The "0.####" format writes up to four decimals, also dropping trailing zeros.
            newVal = longNum.ToString("0.####");

            // Set once the separator itself is removed, which ends the loop.
            bool removedSeparator = false;
            // The loop trims trailing zeros, then a trailing separator, while more than two
            // decimal places remain. DecimalPlaces re-parses the text on each pass.
            while (!removedSeparator && ((newVal.EndsWith("0") && newVal.Contains(sep)) || newVal.EndsWith(sep)) && DecimalPlaces(newVal) > 2)
            {
                // The flag is set before the removal, so removing the separator is the last trim.
                removedSeparator = newVal.EndsWith(sep);
                // Removes the final character.
                newVal = newVal.Remove(newVal.Length - 1);
            }
            // Returns the trimmed text.
            return newVal;
        }

        /// <summary>
        /// Parses the text back to a double with ServerFormats and counts its decimals through the
        /// double overload.
        /// </summary>
        private int DecimalPlaces(string numberString)
        {
            // The parse writes its result into this variable.
            double number = 0;
            ServerFormats.TryParse(numberString, out number);
            // The count comes from the double overload.
            return DecimalPlaces(number);
        }

        /// <summary>
        /// Counts the characters after the current culture's decimal separator in the default
        /// ToString form. Example: 1.5 with "." gives 3 - (1 + 1) = 1.
        /// </summary>
        private int DecimalPlaces(double number)
        {
            // Uses the current culture's decimal separator.
            var sep = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

            // Uses the default ToString format under the current culture.
            string numberString = number.ToString();
            // IndexOf finds the first occurrence of the separator.
            int place = numberString.IndexOf(sep);

            // Assigned on both branches below.
            int retValue;

            // A whole number has no separator and so zero places.
            if (place == -1)
                retValue = 0;
            else
                retValue = numberString.Length - (place + sep.Length);

            // Returns the number of decimal places.
            return retValue;

        }

        /// <summary>
        /// Returns false when the text contains both a "{" and a "}" anywhere, in any order, so
        /// even "a}b{" counts as unfilled. A null description throws.
        /// </summary>
        public bool FormatApplied(string description)
        {
            // The two characters are tested independently.
            if (description.Contains("{") && description.Contains("}"))
            {
                 
                // Braces remain, so the template was not fully filled.
                return false;
            }
            else
            {
                 
                // No brace pair remains.
                return true;
            }
        }
         
    }
}
