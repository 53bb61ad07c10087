// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System;
using System.ComponentModel;

namespace Livet.EventListeners.WeakEvents
{
    /// <summary>
    /// Forwards the source's PropertyChanged to the handler until disposed.
    /// </summary>
    public sealed class PropertyChangedWeakEventListener : IDisposable
    {
        private INotifyPropertyChanged _source;
        private readonly PropertyChangedEventHandler _handler;

        public PropertyChangedWeakEventListener(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            _source = source;
            _handler = handler;
            _source.PropertyChanged += _handler;
        }

        public void Dispose()
        {
            if (_source != null)
            {
                _source.PropertyChanged -= _handler;
                _source = null;
            }
        }
    }
}
