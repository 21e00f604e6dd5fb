using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Builds a hash code from a type and a list of values, for GetHashCode methods that compare
    /// the same values in Equals.
    /// </summary>
    public class Hasher
    {
        private int _hash;

        public Hasher(Type type)
        {
            _hash = null == type ? 17 : type.GetHashCode();
        }

        public void Add(params object[] values)
        {
            foreach (object value in values)
                _hash = unchecked(_hash * 31 + (null == value ? 0 : value.GetHashCode()));
        }

        public override int GetHashCode()
        {
            return _hash;
        }

        public override bool Equals(object obj)
        {
            Hasher that = obj as Hasher;
            return null != that && that._hash == _hash;
        }
    }
}
