using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A class that mimics a 2D array of strings where both the rows and columns are indexed with strings.
    /// The ordering information is maintained by the class, and the ordering corresponds to
    /// the way elements are added (and subsequently re-ordered).
    /// This class implements the ability to read and write CSV files into this array.
    /// 
    /// The expected format parsed is as follows:
    /// - The first entry of the first row of the CSV file (which is the name of the column) is ignored
    /// - Every consequent entry of the first row contains the name of the column of the column number
    /// - The rest of the Rows have the Row name name in the first cell of each row
    /// - Every subsequent cell in the row corresponds to the value of cell in column name corresponding to the name
    /// of the first row.
    /// - If a cell has spaces, the value SHOULD be encapuslated with quotes (to AVOID the loss of the whitepsace, some parsers (like underlying std parsers I am using)
    /// do automatically trim whitespaces.
    /// - Quotation marks inside quotes are encapuslated by a duplicate quotation.
    /// All the above describe writing and reading CSV files in the expected order
    /// 
    /// NOTE: I have used Excel behavior as a guide
    /// </summary>
    public class TwoDArray
    {
        /// <summary>
        /// File names are resolved two directories above the working directory.
        /// </summary>
        const string _dir = @"..\..\";
        enum Mode
        {
            mNormal,
            mInQuotes,
            mAfterQuote,
            mDone
        }
        private List<string> _colsInOrder = new List<string>();
        private List<string> _rowsInOrder = new List<string>();
        /// <summary>
        /// Keyed by (column, row). Empty values are never stored, so a missing cell and an empty
        /// cell read the same through get.
        /// </summary>
        private Dictionary<KeyValuePair<string, string>, string> _data = new Dictionary<KeyValuePair<string, string>, string>();
        public TwoDArray()
        {
            // The blank first column stands for the top-left header cell; it is written first in
            // the header and skipped for values. clear() restores it.
            _colsInOrder.Add("");
        }
        public string get(string column, string row)
        {
            var k = new KeyValuePair<string, string>(column, row);
            if (_data.ContainsKey(k)) return _data[k];
            return "";
        }
        /// <summary>
        /// These are the live lists, so changing them changes the grid's order.
        /// </summary>
        public List<string> RowNames { get { return _rowsInOrder; } private set { } }
        public List<string> ColumnNames { get { return _colsInOrder; } private set { } }

        /// <summary>
        /// Read one row of comma-separated values, using normal Excel rules.
        /// (Quotes can be used to include comma inside values.  Using excel style where two quotes translate to
        /// single quote inside quoted strings)
        /// Note that the escaped double quote " must be represented in the file as ""
        /// </summary>
        public static void readRow(StreamReader stream, List<string> list)
        {
            list.Clear();
            string current = "";
            Mode mode = Mode.mNormal;
            char ch;
            // A row ends at a line feed outside quotes or at end of stream; a line feed inside
            // quotes stays in the value. Example: "a""b",c reads as [a"b, c].
            while (stream.Peek() != -1 && mode != Mode.mDone)
            {
                ch = (char)stream.Read();

                if (ch == '"')
                {
                    switch (mode)
                    {
                        case Mode.mNormal:
                            mode = Mode.mInQuotes;
                            break;

                        case Mode.mInQuotes:
                            mode = Mode.mAfterQuote;
                            break;

                        // Two quotes in a row inside a quoted value stand for one literal quote.
                        case Mode.mAfterQuote:
                            current += '"';
                            mode = Mode.mInQuotes;
                            break;
                    }
                    continue;
                } 
                // Inside quotes, all characters are included in the value.
                if (mode == Mode.mInQuotes)
                {
                    current += ch;
                    continue;
                }
                switch (ch)
                {
                    // A lone carriage return is kept as data; \r\n ends the row through the \n
                    // case.
                    case '\r':
                        // If the line ends with \r\n, ignore the \r.
                        if (stream.Peek() != '\n')
                        {
                            current += '\r';
                        }
                        mode = Mode.mNormal;
                        break;

                    case ',':
                        list.Add(current);
                        current = "";
                        mode = Mode.mNormal;
                        break;

                    // A blank line gives an empty list, but a line holding only "" gives one empty
                    // cell, matching what writeRow emits for that case.
                    case '\n':
// Ignore an empty row because it probably refers to
//												  the implied blank line after the really last line.
                        if (list.Count != 0 || mode == Mode.mAfterQuote
                            || current != "")
                        {
                            list.Add(current);
                        }
                        mode = Mode.mDone;
                        break;

                    // Text after a closing quote is appended as is, so "ab"c reads as abc.
                    default:
                        current += ch;
                        mode = Mode.mNormal;
                        break;
                }
            }
            // Some parsers don't see the end of the last line, so pretend there is one.
            if (mode != Mode.mDone && (list.Count != 0 || mode == Mode.mAfterQuote || current != ""))
            {
                list.Add(current);
            }
        }

        /// <summary>
        /// Failures are shown in a message box, and whatever was read before the failure stays in
        /// the grid. The more specific IO exceptions must be caught before IOException.
        /// </summary>
        public void appendFromCSV(string file)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(new FileStream(_dir + file, FileMode.Open, FileAccess.Read));
                appendFromCSV(streamReader);
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show("File " + file + " not found!");
            }
            catch (DirectoryNotFoundException)
            {
                MessageBox.Show("Directory not found!");
            }
            catch (IOException ioe)
            {
                MessageBox.Show("IO Exception  {0}" + ioe.ToString());
            }
            finally
            {
                if (streamReader != null) streamReader.Close();
            }
        }
        public void appendFromCSV(StreamReader streamReader)
        {
            List<string> list = new List<string>();
            // Read header
            readRow(streamReader, list);
            // Excel header has one entry (actually, a blank), ignore
            if (list.Count <= 1) return;
            for (int i = 1; i < list.Count; i++)
            {
                var s = list[i];
                if (s != "" && !_colsInOrder.Contains(s)) _colsInOrder.Add(s);
            }
            while (!streamReader.EndOfStream)
            {
                List<string> rowList = new List<string>();
                readRow(streamReader, rowList);
                // Cells beyond the header width are dropped. A row needs a name and at least one
                // value cell, otherwise it is skipped.
                int max = Math.Min(rowList.Count, list.Count);
                if (max <= 1) continue;
                var rowName = rowList[0];
                if (rowName == "") continue;
                if (!_rowsInOrder.Contains(rowName)) _rowsInOrder.Add(rowName);
                for (int i = 1; i < max; i++)
                {
                    // An empty cell removes any value already stored for that column and row, so
                    // appending can erase data. With repeated header names, the last one read
                    // wins.
                    add(list[i], rowName, (rowList[i]));
                }
            }
        }


        public void loadFromCSV(string fileName)
        {
            clear();
            appendFromCSV(fileName);

        }

        

        /// <summary>
        /// Unlike appendFromCSV(string), errors here propagate to the caller.
        /// </summary>
        public void loadFromCSVString(string csv)
        {
            clear();
            using(StreamReader streamReader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(csv)))) //https://stackoverflow.com/questions/42244698/convert-string-to-utf8-encoding
            {
                appendFromCSV(streamReader);
            }
        }

        
        /// <summary>
        /// Whether a value needs quotes, using normal Excel rules.
        /// </summary>
        static bool needsQuotes(string value)
        {
            // Look for anything that makes life harder for the reader, using normal Excel rules.
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char ch = value[i];
                // Only a quote, a comma or a line feed forces quoting; spaces and a lone carriage
                // return are written bare.
                if (ch=='"' || ch==','|| ch =='\n')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Write one row of comma-separated values, using normal Excel rules.
        /// </summary>
        public static void writeRow(StreamWriter stream, List<string> list)
        {
            // A bare line feed, which readRow reads back as an empty row.
            if (list.Count == 0)
            {
                // Unusual case.  Must write a new line.
                stream.Write('\n');
                return;
            }
            // A single empty cell must be quoted, otherwise it would read back as an empty row.
            if (list.Count == 1 && list[0] == "")
            {
                stream.Write("\"\"\n");
                return;
            }
            bool first = true;
            for (int i = 0; i < list.Count(); i++)
            {
                // We don't want a separator before the first item.
                if (first) first = false;
                else stream.Write(',');
                if (needsQuotes(list[i]))
                {
                    stream.Write('\"');
                    var s = list[i];
                    for (int j = 0; j < s.Length; j++)
                    {
                        if (s[j] == '"')
                            stream.Write("\"\"");
                        else
                            stream.Write(s[j]);
                    }
                    stream.Write('\"');
                }
                else stream.Write(list[i]);
            }
            stream.Write("\r\n");
        }

        public void writeToCSV(string fileName)
        {
            using (var streamReader = new StreamWriter(new FileStream(_dir + fileName, FileMode.Create, FileAccess.Write)))
            {
                writeToCSV(streamReader);
            }
        }

        public void writeToCSV(StreamWriter stream)
        {
            // The header starts with the blank placeholder, so its first cell is empty.
            writeRow(stream, _colsInOrder);
            for (int i = 0; i < _rowsInOrder.Count; i++)
            {
                List<string> list = new List<string>();
                list.Add(_rowsInOrder[i]);
                for (int j = 0; j < _colsInOrder.Count; j++)
                {
                    var column = _colsInOrder[j];
                    // Skipping the placeholder keeps value cells aligned with the header cells
                    // after the first.
                    if (column != "")
                        list.Add(get(_colsInOrder[j], _rowsInOrder[i]));
                }
                writeRow(stream, list);
            }
        }

        public void add(string colHeader, string rowHeader, string value)
        {
            // An empty column or row name is ignored. An empty value deletes the cell but still
            // registers both names, so a row can be listed with no values.
            if (colHeader == "" || rowHeader == "") return;
            if(value == "")
                _data.Remove(new KeyValuePair<string, string>(colHeader, rowHeader));
            else
                _data[new KeyValuePair<string, string>(colHeader, rowHeader)] = value;
            if (!_colsInOrder.Contains(colHeader)) _colsInOrder.Add(colHeader);
            if (!_rowsInOrder.Contains(rowHeader)) _rowsInOrder.Add(rowHeader);
        }


        public void clear()
        {
            _colsInOrder.Clear();
            _rowsInOrder.Clear();
            _data.Clear();
            _colsInOrder.Add("");
        }
    }
}
