using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyleNia.TIProGUI.AlertV2
{
    // Window-model fixup: when an alert's identity repeats, the newest copy
    // updates the row already on screen, moved to its new place in the
    // window's order, instead of creating a second row.
    public static class AlertRowReconciler
    {
        // Makes rows match ordered exactly: existing rows with a repeated
        // identity absorb the matching ordered copy (Update copies its
        // fields), remaining ordered copies become the rows themselves, and rows
        // absent from ordered are removed. Every move checks its destination
        // first, so a step that changed nothing changes nothing.
        public static void Apply(ObservableCollection<AlertRowV2> rows, IList<AlertRowV2> ordered)
        {
            // Only the first row for an identity is a match target; empty identities and later
            // duplicates never absorb an incoming copy.
            Dictionary<string, AlertRowV2> byIdentity = new Dictionary<string, AlertRowV2>();
            foreach (AlertRowV2 row in rows)
            {
                if (!string.IsNullOrEmpty(row.Identity) && !byIdentity.ContainsKey(row.Identity))
                    byIdentity.Add(row.Identity, row);
            }
            List<AlertRowV2> desired = new List<AlertRowV2>(ordered.Count);
            HashSet<AlertRowV2> updated = new HashSet<AlertRowV2>();
            foreach (AlertRowV2 incoming in ordered)
            {
                AlertRowV2 existing;
                if (!string.IsNullOrEmpty(incoming.Identity)
                    && byIdentity.TryGetValue(incoming.Identity, out existing)
                    && updated.Add(existing))   // a second incoming copy of one identity inserts its own row
                {
                    existing.Update(incoming);
                    desired.Add(existing);
                }
                else
                {
                    desired.Add(incoming);
                }
            }
            // Removing unwanted rows first leaves only rows that will stay, so the move loop below
            // never shifts a row it already placed.
            HashSet<AlertRowV2> wanted = new HashSet<AlertRowV2>(desired);
            // Walking backwards keeps the indexes still to visit valid after each RemoveAt.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(rows[i]))
                    rows.RemoveAt(i);
            }
            for (int i = 0; i < desired.Count; i++)
            {
                // Rows already in place are skipped, so an unchanged list raises no collection
                // events.
                if (i < rows.Count && ReferenceEquals(rows[i], desired[i]))
                    continue;
                // Searching only past i is enough, since every slot before i already holds its
                // desired row.
                int current = -1;
                for (int j = i + 1; j < rows.Count; j++)
                {
                    if (ReferenceEquals(rows[j], desired[i]))
                    {
                        current = j;
                        break;
                    }
                }
                // Move keeps the same row object, so its selection and bound state survive; Insert
                // is only for rows not yet shown.
                if (current >= 0)
                    rows.Move(current, i);
                else
                    rows.Insert(i, desired[i]);
            }
        }
    }
}
