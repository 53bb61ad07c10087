using System.Windows.Controls;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 3: progress of the current file and of the whole transfer.
    /// </summary>
    public partial class PageProgress : Page
    {
        public PageProgress()
        {
            InitializeComponent();
            DataContext = Gloval.VmInstance;
        }
    }
}
