using System.Windows.Controls;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 1: the firmware package, with the view model's check errors below it.
    /// </summary>
    public partial class PageFileSelect : Page
    {
        public PageFileSelect()
        {
            InitializeComponent();
            DataContext = Gloval.VmInstance;
        }
    }
}
