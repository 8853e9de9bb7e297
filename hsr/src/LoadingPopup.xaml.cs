/*
 * Empty user control that App.showLoading places inside its shared loading Popup.
 */
using System.Windows.Controls;

namespace hsr
{
    public partial class LoadingPopup : UserControl
    {
        public LoadingPopup()
        {
            InitializeComponent();
        }
    }
}
