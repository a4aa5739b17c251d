// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.PropertyChangedActions.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// Runs actions when properties of objects change. Disposing removes every registration.
    /// </summary>
    public class PropertyChangedActions : IDisposable
    {
        private readonly object syncLock = new object();
        private List<Registration> registrations = new List<Registration>();

        /// <summary>
        /// Runs <paramref name="action"/> whenever <paramref name="source"/> reports a change of
        /// <paramref name="propertyName"/> (or of all its properties, with an empty name).
        /// </summary>
        public void Register(INotifyPropertyChanged source, string propertyName, Action action)
        {
            Register(source, new[] { propertyName }, action);
        }

        /// <summary>
        /// Runs <paramref name="action"/> whenever <paramref name="source"/> reports a change of any of
        /// <paramref name="propertyNames"/>.
        /// </summary>
        public void Register(INotifyPropertyChanged source, string[] propertyNames, Action action)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (propertyNames == null || propertyNames.Length == 0)
                throw new ArgumentNullException(nameof(propertyNames));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in propertyNames)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentException("Property name expected!", nameof(propertyNames));
                names.Add(name);
            }

            PropertyChangedEventHandler handler = (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || names.Contains(e.PropertyName))
                    action();
            };

            lock (syncLock)
            {
                if (registrations == null)
                    throw new ObjectDisposedException(nameof(PropertyChangedActions));

                source.PropertyChanged += handler;
                registrations.Add(new Registration(source, handler));
            }
        }

        public void Dispose()
        {
            List<Registration> old;
            lock (syncLock)
            {
                old = registrations;
                registrations = null;
            }

            if (old != null)
            {
                foreach (var registration in old)
                    registration.Source.PropertyChanged -= registration.Handler;
            }
        }

        private sealed class Registration
        {
            internal Registration(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
            {
                Source = source;
                Handler = handler;
            }

            internal INotifyPropertyChanged Source { get; }
            internal PropertyChangedEventHandler Handler { get; }
        }
    }
}
