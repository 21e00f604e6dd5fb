/*
 * Replaces every character that Path reports as invalid in a file name or path with "_"; a null
 * name gives "".
 */
using System;
using System.Text.RegularExpressions;
using System.IO;


namespace CyleNia.TIProGUI
{
    public class FileNameMethod
    {
        public static string QuoteFileName(string fileName)
        {
            string fn = "";

            if (fileName != null)
            {
                // The sets come from the running platform. On Windows, "a:b?.txt" becomes
                // "a_b_.txt".
                string illegalChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                Regex containsABadCharacter = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", Regex.Escape(illegalChars)));
                
                fn = containsABadCharacter.Replace(fileName, "_");
            }
            
            return fn;
        }
    }
}
