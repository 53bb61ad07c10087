using Livet;

namespace R4180LkUpdateWzd.ViewModels
{
    /// <summary>
    /// CreateZIPオプションの最初の画面(PageMakezip)のViewModel
    /// </summary>
    public class ZipMakeViewModel : ViewModel
    {
    }
}
