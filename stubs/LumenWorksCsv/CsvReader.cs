// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader (LumenWorksCsvReader, not served here): reads
// comma separated records with double-quote quoting, with the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    /// <summary>What to do with a record that has fewer fields than the header.</summary>
    public enum MissingFieldAction
    {
        ParseError,
        ReplaceByEmpty,
        ReplaceByNull,
    }

    /// <summary>Thrown for text that cannot be split into records.</summary>
    public class MalformedCsvException : Exception
    {
        public MalformedCsvException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads one record at a time from a text reader. With headers the first record names the
    /// fields, and a field can be read by that name.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private readonly TextReader _reader;
        private readonly bool _hasHeaders;
        private string[] _headers;
        private Dictionary<string, int> _headerIndex;
        private string[] _record;
        private bool _headersRead;
        private long _recordNumber = -1;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
            _hasHeaders = hasHeaders;
        }

        public MissingFieldAction MissingFieldAction { get; set; } = MissingFieldAction.ParseError;

        public bool HasHeaders
        {
            get { return _hasHeaders; }
        }

        public string[] GetFieldHeaders()
        {
            EnsureHeaders();
            return _headers == null ? new string[0] : (string[])_headers.Clone();
        }

        /// <summary>The index of a named field, or -1 when the header has no such name.</summary>
        public int GetFieldIndex(string header)
        {
            EnsureHeaders();
            int index;
            if (_headerIndex != null && header != null && _headerIndex.TryGetValue(header, out index)) return index;
            return -1;
        }

        public bool ReadNextRecord()
        {
            EnsureHeaders();
            List<string> fields = ReadFields();
            if (fields == null)
            {
                _record = null;
                return false;
            }
            int count = _headers != null ? _headers.Length : fields.Count;
            string[] record = new string[Math.Max(count, fields.Count)];
            for (int i = 0; i < record.Length; i++)
            {
                if (i < fields.Count) record[i] = fields[i];
                else if (MissingFieldAction == MissingFieldAction.ReplaceByEmpty) record[i] = "";
                else if (MissingFieldAction == MissingFieldAction.ReplaceByNull) record[i] = null;
                else throw new MalformedCsvException("Record " + (_recordNumber + 1) + " has " + fields.Count + " fields, " + count + " expected.");
            }
            _record = record;
            _recordNumber++;
            return true;
        }

        public string this[int field]
        {
            get
            {
                if (_record == null) throw new InvalidOperationException("No current record.");
                if (field < 0 || field >= _record.Length) throw new ArgumentOutOfRangeException("field");
                return _record[field];
            }
        }

        public string this[string field]
        {
            get
            {
                int index = GetFieldIndex(field);
                if (index < 0) throw new ArgumentException("'" + field + "' is not a field header.", "field");
                return this[index];
            }
        }

        public void CopyCurrentRecordTo(string[] array)
        {
            if (array == null) throw new ArgumentNullException("array");
            if (_record == null) throw new InvalidOperationException("No current record.");
            Array.Copy(_record, array, Math.Min(array.Length, _record.Length));
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        private void EnsureHeaders()
        {
            if (_headersRead) return;
            _headersRead = true;
            if (!_hasHeaders) return;
            List<string> fields = ReadFields();
            if (fields == null) return;
            _headers = new string[fields.Count];
            _headerIndex = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            for (int i = 0; i < fields.Count; i++)
            {
                _headers[i] = fields[i].Trim();
                if (!_headerIndex.ContainsKey(_headers[i])) _headerIndex.Add(_headers[i], i);
            }
        }

        /// <summary>
        /// The fields of the next non-blank line, or null at the end. A quoted field may hold
        /// commas, doubled quotes and line breaks.
        /// </summary>
        private List<string> ReadFields()
        {
            int c = _reader.Peek();
            // Blank lines between records are skipped.
            while (c == '\r' || c == '\n')
            {
                _reader.Read();
                c = _reader.Peek();
            }
            // A line whose first character is '#' is split into fields like any other line in this
            // stub, whereas LumenWorks CsvReader by default takes such a line as a comment and
            // skips it.
            if (c < 0) return null;
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            while (true)
            {
                c = _reader.Read();
                if (quoted)
                {
                    if (c < 0) throw new MalformedCsvException("A quoted field is not closed.");
                    if (c == '"')
                    {
                        if (_reader.Peek() == '"') { _reader.Read(); field.Append('"'); }
                        else quoted = false;
                    }
                    else field.Append((char)c);
                    continue;
                }
                if (c < 0 || c == '\n' || c == '\r')
                {
                    if (c == '\r' && _reader.Peek() == '\n') _reader.Read();
                    fields.Add(wasQuoted ? field.ToString() : field.ToString().Trim());
                    return fields;
                }
                if (c == ',')
                {
                    fields.Add(wasQuoted ? field.ToString() : field.ToString().Trim());
                    field.Length = 0;
                    wasQuoted = false;
                }
                else if (c == '"' && field.ToString().Trim().Length == 0 && !wasQuoted)
                {
                    field.Length = 0;
                    quoted = true;
                    wasQuoted = true;
                }
                else if (!wasQuoted || !char.IsWhiteSpace((char)c))
                {
                    if (wasQuoted) throw new MalformedCsvException("Text after a closing quote.");
                    field.Append((char)c);
                }
            }
        }
    }
}
