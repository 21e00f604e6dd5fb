/*
 * CloudItem holds one cloud layout entry, built either from an XML row through CloudLayoutItem
 * (From) or directly from values (Make), and turns its raw fields into display text for the
 * creation time, window count and share link. Setters are private, so values are fixed once built;
 * Revoke is the only change afterwards, blanking Code so IsShared turns false and Link goes empty.
 * CloudTypeCount is a plain pair of a type name and a count.
 */
using System;
using System.ComponentModel;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using CyleNia.XML;
namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    public sealed class CloudItem
    {
        public string Id { get; private set; } = "";
        public string Title { get; private set; } = "";
        public string Description { get; private set; } = "";
        public string TypeName { get; private set; } = "";
        public string IconName { get; private set; } = "";
        public bool ClearPrevious { get; private set; }
        public bool FillScreen { get; private set; }
        public DateTime? Created { get; private set; }
        /// <summary>
        /// The "g" format gives the short date and short time in the current culture; an item with
        /// no creation time shows an empty string.
        /// </summary>
        public string CreatedText
        {
            get
            {
                if (Created.HasValue)
                    return Created.Value.ToString("g");
                return "";
            }
        }
        public int WindowCount { get; private set; }
        public string WindowsText
        {
            get
            {
                // Zero or negative counts show as blank rather than 0.
                if (WindowCount<=0)
                    return "";
                return WindowCount.ToString();
            }
        }
        public string Code { get; private set; } = "";
        public bool IsShared
        {
            // Any code that is not blank means shared; Revoke's null reads as not shared.
            get { return !string.IsNullOrWhiteSpace(Code); }
        }
        public string Link
        {
            get
            {
                if (!IsShared) return "";
                return Code.Trim().Replace("http:", "https:");
            }
        }
        public void Revoke()
        {
            Code = null!;
        }

        /// <summary>
        /// Used whenever the row or the caller gives an empty or null type name.
        /// </summary>
        public const string OtherType = "Other";

        /// <summary>
        /// Private, so items only come from From or Make.
        /// </summary>
        private CloudItem() { }

        public static CloudItem From(System.Xml.XmlNode row)
        {
            CloudLayoutItem parsed = new CloudLayoutItem(row);
            int windowCount;
            // An unreadable count leaves 0, shown as blank.
            int.TryParse(parsed.WindowCount, out windowCount);
            // Missing text fields become empty strings, an empty FileType becomes OtherType and a
            // negative count is clamped to 0; Created is decoded from the row's CREATION property.
            return new CloudItem
            {
                Id = parsed.ID ?? "",
                Title = parsed.ShortDescription ?? "",
                Description = parsed.LongDescription ?? "",
                TypeName = string.IsNullOrEmpty(parsed.FileType) ? OtherType : parsed.FileType,
                IconName = parsed.Icon ?? "",
                ClearPrevious = parsed.ClearPreviousLayout,
                FillScreen = parsed.FillScreen,
                Created = ServerFormats.DecodeServerTime(XmlHelper.Property(row, "CREATION", "")),
                WindowCount = windowCount < 0 ? 0 : windowCount,
                Code = parsed.Code,
            };
        }

        /// <summary>For code and tests that have no XML row to read.</summary>
        public static CloudItem Make(string id, string title, string description = "",
            string typeName = "Alert Window", string iconName = "ALERTS",
            DateTime? created = null, int windowCount = 1, string code = "",
            bool clearPrevious = false, bool fillScreen = false)
        {
            // Unlike From, Make keeps a negative windowCount as given, though WindowsText still
            // shows it blank, and a null code stays null, which reads as not shared.
            return new CloudItem
            {
                Id = id ?? "",
                Title = title ?? "",
                Description = description ?? "",
                TypeName = string.IsNullOrEmpty(typeName) ? OtherType : typeName,
                IconName = iconName ?? "",
                Created = created,
                WindowCount = windowCount,
                Code = code,
                ClearPrevious = clearPrevious,
                FillScreen = fillScreen,
            };
        }
    }

    /// <summary>
    /// Both values are set once by the constructor.
    /// </summary>
    public sealed class CloudTypeCount
    {
        public CloudTypeCount(string name, int count) { Name = name; Count = count; }
        public string Name { get; private set; }
        public int Count { get; private set; }
    }
}
