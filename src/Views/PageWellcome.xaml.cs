using System.Windows.Controls;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 0: the welcome text and the fixed-address connection state.
    /// </summary>
    public partial class PageWellcome : Page
    {
        public PageWellcome()
        {
            InitializeComponent();
            DataContext = Gloval.VmInstance;
        }
    }
}
