/*
 * Empty user control that App.showSplash sets as the child of its shared splash Popup.
 */
using System.Windows.Controls;

namespace hsr
{
    public partial class SplashPopup : UserControl
    {
        public SplashPopup()
        {
            InitializeComponent();
        }
    }
}
