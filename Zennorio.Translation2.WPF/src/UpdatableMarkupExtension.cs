/*
 * Base class for markup extensions that can rewrite the property they were applied to after the
 * initial value is given. ProvideValue records the target object and property through weak
 * references and asks the subclass for the initial value. UpdateTarget later writes a new value on
 * the UI thread. When either weak reference is found dead, KeepAlive turns false.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Zennorio.Translation2.WPF
{
    public abstract class UpdatableMarkupExtension : MarkupExtension
    {
        protected bool KeepAlive { get; private set; } = true;

        private WeakReference<object> targetObject;
        private WeakReference<object> targetProperty;

        protected abstract object ProvideInitialValue(IServiceProvider serviceProvider);

        public sealed override object ProvideValue(IServiceProvider serviceProvider)
        {
            var targetProvider = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            // Returns null when there is no target service, or when both the target object and the
            // property are null; if only one of them is null, execution continues.
            if (targetProvider == null
             || targetProvider.TargetObject == null
             && targetProvider.TargetProperty == null) return null;

            targetObject = new WeakReference<object>(targetProvider.TargetObject);
            targetProperty = new WeakReference<object>(targetProvider.TargetProperty);

            if (targetProvider.TargetObject is DependencyObject
             && targetProvider.TargetProperty is DependencyProperty
             || targetProvider.TargetProperty is PropertyInfo)
            {
                return ProvideInitialValue(serviceProvider);
            }
            // For any other kind of target, the extension itself is returned instead of a value.
            return this;
        }


        internal static void RunOnUI(Action action)
        {
            // When called off the UI thread, Dispatcher.Invoke blocks until the action has run, so
            // callers see the update done when it returns.
            if (Application.Current.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
        }

        protected void UpdateTarget(object newValue)
        {
            RunOnUI(() => { SetProperty(newValue); });
        }

        private void SetProperty(object newValue)
        {
            // Both references are null only when ProvideValue never stored them, so there is no
            // target to update.
            if (targetObject == null
             && targetProperty == null) return;
            if (!targetObject.TryGetTarget(out var target)
             || !targetProperty.TryGetTarget(out var property))
            {
                KeepAlive = false;
                return;
            }
            if (target is DependencyObject dependencyObject && property is DependencyProperty dependencyProperty)
            {
                dependencyObject.SetValue(dependencyProperty, newValue);
                return;
            }
            if (property is PropertyInfo propertyInfo)
            {
                propertyInfo.SetValue(target, newValue);
                return;
            }
            // This is reached when the target and property were both alive but were neither a
            // dependency object with a DependencyProperty nor a PropertyInfo.
            throw new Exception("Target could not be updated!");
        }
    }
}
