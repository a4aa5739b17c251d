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
        private List<PathLink> registrations = new List<PathLink>();

        /// <summary>
        /// Runs <paramref name="action"/> whenever <paramref name="source"/> reports a change of
        /// <paramref name="propertyName"/> (or of all its properties, with an empty name).
        /// </summary>
        public void Register(INotifyPropertyChanged source, string propertyName, Action action)
        {
            Register(source, new[] { propertyName }, action);
        }

        /// <summary>
        /// Runs <paramref name="action"/> whenever a property along <paramref name="propertyPath"/>
        /// changes: <paramref name="source"/> raises <c>propertyPath[0]</c> (the object at that
        /// property is then listened to instead of the old one), the object at <c>propertyPath[0]</c>
        /// raises <c>propertyPath[1]</c>, and so on. A null along the path ends it there; an empty
        /// property name in an event counts as a change of all properties.
        /// </summary>
        public void Register(INotifyPropertyChanged source, string[] propertyPath, Action action)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (propertyPath == null || propertyPath.Length == 0)
                throw new ArgumentNullException(nameof(propertyPath));
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            foreach (var name in propertyPath)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentException("Property name expected!", nameof(propertyPath));
            }

            lock (syncLock)
            {
                if (registrations == null)
                    throw new ObjectDisposedException(nameof(PropertyChangedActions));

                var link = new PathLink(propertyPath, 0, action);
                link.Attach(source);
                registrations.Add(link);
            }
        }

        public void Dispose()
        {
            List<PathLink> old;
            lock (syncLock)
            {
                old = registrations;
                registrations = null;
            }

            if (old != null)
            {
                foreach (var link in old)
                    link.Detach();
            }
        }

        /// <summary>
        /// Listens to one object of a property path for the change of one of its properties, and
        /// hands the object at that property on to the link of the next name.
        /// </summary>
        private sealed class PathLink
        {
            private readonly string[] path;
            private readonly int index;
            private readonly Action action;
            private readonly PathLink next;
            private INotifyPropertyChanged source;

            internal PathLink(string[] path, int index, Action action)
            {
                this.path = path;
                this.index = index;
                this.action = action;
                if (index + 1 < path.Length)
                    next = new PathLink(path, index + 1, action);
            }

            internal void Attach(INotifyPropertyChanged newSource)
            {
                lock (this)
                {
                    source = newSource;
                    if (source != null)
                        source.PropertyChanged += OnPropertyChanged;
                    next?.Attach(ValueAtName());
                }
            }

            internal void Detach()
            {
                lock (this)
                {
                    if (source != null)
                        source.PropertyChanged -= OnPropertyChanged;
                    source = null;
                    next?.Detach();
                }
            }

            /// <summary>
            /// The object at this link's property of the current source, read by reflection.
            /// </summary>
            private INotifyPropertyChanged ValueAtName()
            {
                return source?.GetType().GetProperty(path[index])?.GetValue(source) as INotifyPropertyChanged;
            }

            private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != path[index])
                    return;

                lock (this)
                {
                    if (source == null)
                        return; // detached meanwhile
                    if (next != null)
                    {
                        next.Detach();
                        next.Attach(ValueAtName());
                    }
                }
                action();
            }
        }
    }
}
