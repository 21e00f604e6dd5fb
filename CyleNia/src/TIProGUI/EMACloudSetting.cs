/*
 * Holds one cloud's settings (type, fast and slow periods, colours, opacity) and builds the name
 * and request key for each of its two averages from MAType and the periods.
 */
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class EMACloudSetting
    {
        public bool Active { get; set; }
        public string MAType { get; set; }
        public int Fast { get; set; }
        public int Slow { get; set; }
        public string UpColor { get; set; }
        public string DownColor { get; set; }
        public int Opacity { get; set; }

        public string GetFastReferenceName()
        {
            return $"{this.MAType} {this.Fast} CLOSE";
        }

        public string GetSlowReferenceName()
        {
            return $"{this.MAType} {this.Slow} CLOSE";
        }

        /// <summary>
        /// Wraps the reference name in braces. For example, MAType "EMA" with Fast 8 gives "{{EMA 8
        /// CLOSE} {{}}}".
        /// </summary>
        public string GetFastGridRequestKey()
        {
            return $"{{{{{this.GetFastReferenceName()}}} {{{{}}}}}}";
        }

        public string GetSlowGridRequestKey()
        {
            return $"{{{{{this.GetSlowReferenceName()}}} {{{{}}}}}}";
        }
    }
}
