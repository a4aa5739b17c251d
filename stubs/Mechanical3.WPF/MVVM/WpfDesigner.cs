// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.WpfDesigner.
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Mechanical3.Core;
using Mechanical3.Events;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// Setup for controls shown in the XAML designer.
    /// </summary>
    public static class WpfDesigner
    {
        private static readonly object SyncLock = new object();

        /// <summary>
        /// In the designer, where the application's start-up code does not run, initializes
        /// <see cref="MechanicalApp"/> on the current (UI) thread. Does nothing at run time, when
        /// already initialized, or on a thread without a synchronization context.
        /// </summary>
        public static void Mechanical3DesignerInitialization()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;

            lock (SyncLock)
            {
                if (!MechanicalApp.IsInitialized && SynchronizationContext.Current != null)
                    MechanicalApp.Initialize(ThreadSynchronizationContextUIHandler.FromCurrent(), new TaskEventQueue(), false, false);
            }
        }
    }
}
