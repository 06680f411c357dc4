/*
 * Rejects typed text containing any non-digit: one such character marks the whole input handled,
 * so none of it is inserted; char.IsDigit also admits non-ASCII decimal digits.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Prinetix.WPF.Controls
{
    /// <summary>
    /// A TextBox that takes typed digits only.
    /// </summary>
    public class IntegerTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c))
                    e.Handled = true;
            }
            base.OnPreviewTextInput(e);
        }
    }
}
