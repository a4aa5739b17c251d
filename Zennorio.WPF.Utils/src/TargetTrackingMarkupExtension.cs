/*
 * Base for markup extensions whose value can change after XAML has applied it. ProvideValue
 * remembers each supported target as a weak object/property pair and asks the subclass for the
 * first value. The subclass later calls UpdateTarget, which writes the new value on the UI thread
 * into every target still alive. When the last tracked target has been collected, the extension
 * flags itself dead and calls OnTargetDead so the subclass can release its own references.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Zennorio.WPF.Utils
{
    public abstract class TargetTrackingMarkupExtension : MarkupExtension
    {
        /// <summary>
        /// 1 while live targets may remain; set to 0 once, never reset, and accessed only through
        /// Interlocked.
        /// </summary>
        private int _isTargetAlive = 1;

        protected bool IsTargetAlive => Interlocked.CompareExchange(ref _isTargetAlive, 0, 0) != 0;
        private void MarkTargetDead() => Interlocked.Exchange(ref _isTargetAlive, 0);
        protected abstract void OnTargetDead();
        protected TargetTrackingMarkupExtension()
        {
            
        }

        /// <summary>
        /// Weak references so the extension does not keep its targets alive; the list is changed
        /// only in ProvideValue and SetProperty.
        /// </summary>
        private readonly List<Tuple<WeakReference<object>, WeakReference<object>>> targets =
            new List<Tuple<WeakReference<object>, WeakReference<object>>>();

        protected abstract object ProvideInitialValue(IServiceProvider serviceProvider);

        public sealed override object ProvideValue(IServiceProvider serviceProvider)
        {
            var service = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

            // Continues when at least one of the two is known; a missing service leaves both null
            // and yields null.
            if (service?.TargetObject == null && service?.TargetProperty == null)
            {
                return null;
            }

            var targetObject = new WeakReference<object>(service.TargetObject);
            var targetProperty = new WeakReference<object>(service.TargetProperty);

            // Accepted shapes: a dependency property on a DependencyObject, or any target whose
            // property is a CLR PropertyInfo.
            bool supported =
                (service.TargetObject is DependencyObject &&
                 service.TargetProperty is DependencyProperty)

                ||
                service.TargetProperty is PropertyInfo;

            if (supported)
            {
                targets.Add(Tuple.Create(targetObject, targetProperty));
            }

            // Unsupported targets are not tracked and receive the extension instance itself
            // instead of a value.
            return supported
                ? ProvideInitialValue(serviceProvider)
                : this;
        }

        protected void UpdateTarget(object newValue)
        {
            // SetProperty writes to the targets' properties, so it runs on the UI thread: inline
            // when already there, otherwise posted.
            WpfUtils.TryBeginInvokeIfRequired(() => SetProperty(newValue));
        }

        private void SetProperty(object newValue)
        {
            if (!IsTargetAlive)
            {
                return;
            }

            if (targets.Count == 0)
            {
                return;
            }

            // Targets whose object or property was collected are dropped. Once none remain, the
            // extension marks itself dead exactly once, and later updates do nothing.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                // Either reference failing counts as a dead target.
                if (!targets[i].Item1.TryGetTarget(out object p) || !targets[i].Item2.TryGetTarget(out object p2))
                {
                    targets.RemoveAt(i);
                    continue;
                }

                if (p is DependencyObject o && p2 is DependencyProperty prop)
                {
                    o.SetValue(prop, newValue);
                }
                else
                {
                    if (p2 is PropertyInfo info)
                    {
                        info.SetValue(p, newValue);
                    }
                    else
                    {
                        // Reported through WpfUtils instead of thrown, so the remaining targets
                        // are still updated.
                        WpfUtils.RaiseUnhandledException(new Exception("Target could not be updated!"));
                    }
                }
            }

            if (targets.Count == 0)
            {
                MarkTargetDead();
                OnTargetDead();
            }
        }
    }
}
