/*
 * Broadcasts crosshair movements: delegates added to the shared static list are invoked in
 * insertion order, each getting the time range, y value, symbol and originating form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public static class ChartEnvironment
    {
        public static List<Action<DateTime, DateTime, double, string, Form>> CrossHairSynchronization = new List<Action<DateTime, DateTime, double, string, Form>>();

        public static void CrossHairMoved(DateTime start, DateTime end, double yValue, string symbol, Form source)
        {
            foreach (var action in CrossHairSynchronization)
            {
                action(start, end, yValue, symbol, source);
            }
        }
    }
}
