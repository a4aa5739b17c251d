using System;

namespace Zennorio.Core
{
  /// <summary>
  /// Handles cross-thread interaction with the application UI thread.
  /// </summary>
  public interface IUIThreadHandler
  {
    /// <summary>
    /// Must return <c>true</c> if (and only if) this property is read on the current application's UI thread.
    /// </summary>
    bool IsOnUIThread { get; }

    /// <summary>
    /// On WPF, either <c>System.Windows.Window.Dispatcher.BeginInvoke</c> or <c>InvokeAsync</c> would be an appropriate method to
    /// implement this method with.
    /// </summary>
    void BeginInvoke(Action action);
  }
}
