/*
 * Base for markup extensions that keep weak links to the object and property they are applied to,
 * so that they can push new values to it later. ProvideValue records the target and asks the
 * subclass for the initial value. UpdateTarget later sets the property through the dispatcher
 * helper. When either weak link is found collected, the target is marked dead permanently and the
 * subclass is notified through OnTargetDead.
 */
using Zennorio.WPF.Utils;
using System;
using System.Windows.Markup;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Zennorio.WPF.Utils
{
    public abstract class TargetTrackingMarkupExtension : MarkupExtension
    {
        protected TargetTrackingMarkupExtension() { }

        private WeakReference<object> targetObject;
        private WeakReference<object> targetProperty;
        private int _isTargetAlive = 1;

        /// <summary>
        /// CompareExchange with equal values acts as an atomic read. The flag starts at 1 and is
        /// only ever set to 0.
        /// </summary>
        protected bool IsTargetAlive => Interlocked.CompareExchange(ref _isTargetAlive, 0, 0) != 0;

        private void MarkTargetDead() => Interlocked.Exchange(ref _isTargetAlive, 0);

        protected abstract void OnTargetDead();
        protected abstract object ProvideInitialValue(IServiceProvider serviceProvider);

        public sealed override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget provideValueTarget = (IProvideValueTarget)serviceProvider?.GetService(typeof(IProvideValueTarget));
            if (provideValueTarget?.TargetObject == null && provideValueTarget?.TargetProperty == null) return null;
            targetObject = new WeakReference<object>(provideValueTarget.TargetObject);
            targetProperty = new WeakReference<object>(provideValueTarget.TargetProperty);
            // Targets that are neither a dependency property on a DependencyObject nor a CLR
            // property get the extension itself returned, and no initial value is requested, so
            // the subclass is never set up for them.
            if ((provideValueTarget.TargetObject is DependencyObject && provideValueTarget.TargetProperty is DependencyProperty) ||
                 provideValueTarget.TargetProperty is PropertyInfo) return ProvideInitialValue(serviceProvider);
            return this;
        }

        /// <summary>
        /// Runs at once when on the UI thread and is otherwise queued to the dispatcher. Nothing
        /// happens when there is no current Application.
        /// </summary>
        protected void UpdateTarget(object newValue) => WpfUtils.TryBeginInvokeIfRequired(() => SetProperty(newValue));

        private void SetProperty(object newValue)
        {
            // Once the target is found dead, later updates are ignored.
            if (!IsTargetAlive) return;
            if (targetObject == null && targetProperty == null) return;
            if (!targetObject.TryGetTarget(out object target) || !targetProperty.TryGetTarget(out object property))
            {
                MarkTargetDead();
                OnTargetDead();
                return;
            }

            if (target is DependencyObject obj && property is DependencyProperty prop) { obj.SetValue(prop, newValue); return; }
            if (property is PropertyInfo info) { info.SetValue(target, newValue); return; }

            WpfUtils.RaiseUnhandledException(new Exception("Target could not be updated!"));
        }
    }
}
