/*
 * Base for objects that raise INotifyPropertyChanged through a UI-thread handler passed to the
 * constructor.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Zennorio.Core
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        protected readonly IUIThreadHandler uiHandler;

        public PropertyChangedBase(IUIThreadHandler handler)
        {
            this.uiHandler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void ClearPropertyChanged()
        {
            this.PropertyChanged = null;
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs arg)
        {
            // The delegate is handed to the handler's BeginInvoke, and the PropertyChanged
            // subscribers are read when that delegate runs, not when this method is called.
            uiHandler.BeginInvoke(() => this.PropertyChanged?.Invoke(this, arg));
        }

        /// <summary>
        /// Without an argument, CallerMemberName fills in the name of the calling property.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
