/*
 * Three fixed labels, one per place, stacked inside a 140 by 66 black box. SetWinners fills them
 * and remembers the form that clicks go to. Each label keeps its bare symbol in Tag, so one shared
 * click handler serves all three.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// The podium shown in a popup from a winner card: first, second and third of that race, each
    /// in its car's colour. Clicking a symbol sends it to the linked windows.
    /// </summary>
    public class RaceTopWinnersControl : UserControl
    {
        private readonly Label[] _places = new Label[3];
        private RealTimeStockRaceForm _form;

        public RaceTopWinnersControl()
        {
            Size = new Size(140, 66);
            BackColor = Color.Black;
            for (int i = 0; i < _places.Length; i++)
            {
                var label = new Label
                {
                    AutoSize = false,
                    BackColor = Color.Transparent,
                    Font = new Font("Microsoft Sans Serif", 9f, i == 0 ? FontStyle.Bold : FontStyle.Regular),
                    Cursor = Cursors.Hand,
                };
                // Row i sits at top 2 + 21 × i, giving 2, 23 and 44. The last row ends at 64,
                // inside the 66-pixel height.
                label.SetBounds(4, 2 + 21 * i, 132, 20);
                label.Click += (s, e) =>
                {
                    // The handler reads Tag, not the shown "1st  XYZ" text. A place with no
                    // symbol, or a click before SetWinners has given a form, does nothing.
                    string symbol = ((Label)s).Tag as string;
                    if (_form != null && !string.IsNullOrEmpty(symbol)) _form.SendToExternalLinking(symbol);
                };
                _places[i] = label;
                Controls.Add(label);
            }
        }

        public void SetWinners(RealTimeStockRaceForm form, string symbol1, Color symbol1Color, string symbol2, Color symbol2Color, string symbol3, Color symbol3Color)
        {
            _form = form;
            Set(0, "1st", symbol1, symbol1Color);
            Set(1, "2nd", symbol2, symbol2Color);
            Set(2, "3rd", symbol3, symbol3Color);
        }

        private void Set(int i, string place, string symbol, Color color)
        {
            _places[i].Tag = symbol;
            // An empty symbol blanks the place's text. Its Tag is also empty, so clicking it does
            // nothing.
            _places[i].Text = string.IsNullOrEmpty(symbol) ? "" : place + "  " + symbol;
            _places[i].ForeColor = color;
        }
    }
}
