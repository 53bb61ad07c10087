// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System;
using System.Collections.Generic;
using Livet.Messaging;

namespace Livet
{
    /// <summary>
    /// View model base: a messenger to its view and the objects it disposes with itself.
    /// </summary>
    public class ViewModel : NotificationObject, IDisposable
    {
        public List<IDisposable> CompositeDisposable { get; } = new List<IDisposable>();

        public InteractionMessenger Messenger { get; } = new InteractionMessenger();

        public void Dispose()
        {
            foreach (IDisposable item in CompositeDisposable)
            {
                item.Dispose();
            }
            CompositeDisposable.Clear();
        }
    }
}
