using System;
using System.ComponentModel;

namespace Zennorio.Core
{
    /// <summary>
    /// This class works exactly like a normal INotifyPropertyChanged implementation with one exception:
    /// RaisePropertyChanged is marshaled to the main thread via the provided IUIThreadHandler before being called.
    /// This avoids one thread dispatching messages to other threads and waiting until they return, which can causes deadlocks.
    /// </summary>
    public class PropertyChangedBase : System.ComponentModel.INotifyPropertyChanged
    {
        protected readonly IUIThreadHandler uiHandler;

        public PropertyChangedBase(IUIThreadHandler handler)
        {
            this.uiHandler = handler ?? throw new ArgumentNullException("handler");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Removes every subscriber. Notifications that are queued but not yet run then reach
        /// nobody, because the handler list is read only when the queued call runs.
        /// </summary>
        protected void ClearPropertyChanged()
        {
            PropertyChanged = null;
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs arg)
        {
            // Handlers run later on the UI thread, and the caller never waits for them.
            uiHandler.BeginInvoke(() => PropertyChanged?.Invoke(this, arg));
        }

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
