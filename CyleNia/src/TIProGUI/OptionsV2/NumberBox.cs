using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// A text box for a number. What is typed reaches its binding when the box loses the
    /// keyboard, on Enter, or when Commit is called; text that is not a number is put back to
    /// the value it had.
    /// </summary>
    public class NumberBox : TextBox
    {
        public NumberBox()
        {
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
            SetResourceReference(StyleProperty, "Mc.SmallInput");
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            Commit();
            base.OnLostKeyboardFocus(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                Commit();
            base.OnKeyDown(e);
        }

        /// <summary>Hands the typed number to the binding, or puts the text back when it is not one.</summary>
        public void Commit()
        {
            BindingExpression binding = GetBindingExpression(TextProperty);
            double number;
            string text = (Text ?? "").Trim().Replace(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "");
            if (double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
            {
                if (binding != null) binding.UpdateSource();
            }
            else if (binding != null)
                binding.UpdateTarget();
        }
    }
}
