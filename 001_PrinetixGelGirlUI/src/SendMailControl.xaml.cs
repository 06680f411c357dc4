/*
 * Loads the user control's XAML layout and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetix.GelGirl.UI
{
    public partial class SendMailControl : UserControl
    {
        public SendMailControl()
        {
            this.InitializeComponent();
        }
    }
}
