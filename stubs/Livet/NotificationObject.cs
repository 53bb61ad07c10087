// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Livet
{
    /// <summary>
    /// Base of the models and view models: raises PropertyChanged by name.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
