using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Clears the collection, disposing each control when dispose is true; with false the
        /// controls are only removed and stay alive.
        /// </summary>
        public static void Clear(this Control.ControlCollection controls, bool dispose)
        {
            // Backwards because the Dispose methods seem to alter the collection, preventing a forward
            // fom going all the way.
            for (int i = controls.Count - 1; i >= 0; --i)
            {
                if (dispose)
                    controls[i].Dispose();
                else
                    controls.RemoveAt(i);
            }
        }


        /// <summary>
        /// DoubleBuffered is protected on Control, so reflection is used to set it on a grid from
        /// outside.
        /// </summary>
        public static void DoubleBufferedDatagrid(this DataGridView dgv, bool setting)
        {
            Type dgvType = dgv.GetType();
            System.Reflection.PropertyInfo pi = dgvType.GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            pi.SetValue(dgv, setting, null);
        }

        /// <summary>
        /// Transposes the specified source : this works on data where the 'vertical'
        /// arrays can be of different lengths (rather than filling in nulls or
        /// throwing an exception).
        /// </summary>
        /// <typeparam name="T">type param</typeparam>
        /// <param name="source">A sequence of sequences.</param>
        /// <returns>same type as the input; the return value is the 'transpose' of the parameter</returns>
        public static IEnumerable<IEnumerable<T>> TransposeOverhanging<T>(this IEnumerable<IEnumerable<T>> source)
        {
            // All inner enumerators are created up front and stepped together, one element from
            // each per round.
            var enumerators = source.Select(e => e.GetEnumerator()).ToArray();
            try
            {
                T[] elements;
                do
                {
                    // Exhausted sequences simply drop out, so rows get shorter; for example
                    // [1,2],[3] gives [1,3],[2],[] .
                    elements = (from e in enumerators
                                where e.MoveNext()
                                select e.Current).ToArray();
                    // The final row yielded is always empty, since the loop stops only after
                    // yielding an empty array.
                    yield return elements;
                } while (elements.Any());
            }
            finally
            {
                Array.ForEach(enumerators, e => e.Dispose());
            }
        }
    }
}
