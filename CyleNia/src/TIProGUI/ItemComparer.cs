/*
 * Orders ListView rows by the text of one sub-item column, reading it according to a one-letter
 * type code: "d" as a date, "n" as a decimal, "t" as plain text. The result is negated for
 * descending order, so one instance serves both directions.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public class ItemComparer : IComparer
    {
        public int Column { get; set; }
        public SortOrder Order;
        public string _valType;

        public ItemComparer(int colIndex, SortOrder s, string valType)
        {
            Column = colIndex;
            Order = s;
            _valType = valType;
        }

        public int Compare(object a, object b)
        {
            int done = 0;

            var lvitem1 = a as ListViewItem;
            var lvitem2 = b as ListViewItem;

            // Null check in item.
            if (lvitem1 == null && lvitem2 == null) done = 0;
            else if (lvitem1 == null) done = -1;
            else if (lvitem2 == null) done = 1;

            if (lvitem1 == lvitem2) done = 0;

            // Text that fails to parse as a date becomes DateTime.MinValue, so such cells sort
            // before parsed dates when ascending.
            if (_valType == "d")
            {
                  DateTime d1;
                  if (!DateTime.TryParse(lvitem1.SubItems[Column].Text, out d1)) d1 = DateTime.MinValue;

                  DateTime d2;
                  if (!DateTime.TryParse(lvitem2.SubItems[Column].Text, out d2)) d2 = DateTime.MinValue;

                  done = DateTime.Compare(d1, d2);   
                 
            }


            if (_valType == "n")
            {
                decimal d1;

                // Non-numeric text becomes decimal.MinValue; for example, "abc" against "5"
                // compares as less and sorts first when ascending.
                if (!decimal.TryParse(lvitem1.SubItems[Column].Text, out d1)) d1 = decimal.MinValue;

                decimal d2;

                if (!decimal.TryParse(lvitem2.SubItems[Column].Text, out d2)) d2 = decimal.MinValue;


                done = decimal.Compare(d1, d2);
            }

            if (_valType == "t")
            {

                done = string.Compare(lvitem1.SubItems[Column].Text, lvitem2.SubItems[Column].Text);

            }

            // Negation turns 1 into -1; any other order, including None, keeps ascending.
            if (Order == SortOrder.Descending)
                done *= -1;

            return done;
        }
    }
}
