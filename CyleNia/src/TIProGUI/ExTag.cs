/*
 * Holds named values of any type in a string-keyed dictionary; callers should check a key exists
 * before reading it.
 */
using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    public class ExTag
    {
		Dictionary<string, object> TagDictionary { get; set; }
		public ExTag()
        {
			TagDictionary = new Dictionary<string, object>();
        }

		public void Add(string key, object value)
        {
			// A duplicate key throws rather than replacing the old value.
			TagDictionary.Add(key, value);
        }

		public bool KeyExists(string key)
        {
			return TagDictionary.ContainsKey(key);
        }

		public object Get(string key)
        {
			// A missing key throws KeyNotFoundException.
			return TagDictionary[key];
        }
    }
}
