/*
 * Markup extension that supplies a translated string for a catalog and key, and rewrites its
 * target when the language or its own properties change. The constructor subscribes the instance
 * to Translation.Current, and the AfterLanguageChange callback from that subscription leads to
 * UpdateTranslation. Updates are ignored until ProvideInitialValue has run, because the base class
 * only knows the target from then on. A static set holds each provided instance strongly until an
 * update finds the target gone.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Zennorio.Translation2.WPF
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class Translate : UpdatableMarkupExtension, ITranslationChangeHandler
    {
        /// <summary>
        /// Each instance is held strongly from ProvideInitialValue until an update sees KeepAlive
        /// false, and every access takes a lock on the set.
        /// </summary>
        private static readonly HashSet<Translate> strongRefs = new HashSet<Translate>();

        private bool afterInitialValueProvided;
        private string catalogName, translationKey;
        private static bool IsInDesigner { get; } = DesignerProperties.GetIsInDesignMode(new DependencyObject());
        private string designerText;

        private void AddStrongRef()
        {
            lock (strongRefs)
            {
                strongRefs.Add(this);
            }
        }

        private void RemoveStrongRef()
        {
            lock (strongRefs)
            {
                strongRefs.Remove(this);
            }
        }
        public Translate()
        {
            Translation.Current.Subscribe(this);
        }

        public Translate(string catalogName, string translationKey) : this()
        {
            Catalog = catalogName;
            Key = translationKey;
        }

        public string Catalog
        {
            get => catalogName;
            set
            {
                if (!Translation.Comparer.Equals(catalogName, value))
                {
                    catalogName = value;
                    UpdateTranslation();
                }
            }
        }

        public string Key
        {
            get => translationKey;
            set
            {
                if (!Translation.Comparer.Equals(translationKey, value))
                {
                    translationKey = value;
                    UpdateTranslation();
                }
            }
        }

        public string DesignerText
        {
            get => designerText;
            set
            {
                if (!string.Equals(designerText, value))
                {
                    designerText = value;
                    UpdateTranslation();
                }
            }
        }

        private void UpdateTranslation()
        {
            if (afterInitialValueProvided)
            {
                UpdateTarget(GetCurrentTranslation());
                // KeepAlive is read after UpdateTarget, which finishes synchronously either
                // directly or through Dispatcher.Invoke, so a target found collected during this
                // update releases the instance at once.
                if (!KeepAlive) RemoveStrongRef();
            }
        }

        /// <summary>
        /// Every failure path gives null instead of throwing: an invalid Catalog or Key, an
        /// exception from the lookup, or a null result.
        /// </summary>
        private string GetCurrentTranslation()
        {
            if (Translation.IsValidName(Catalog)
             && Translation.IsValidName(Key))
            {
                try
                {
                    var translation = Translation.Current.Get(Catalog, Key, null, true);
                    if (translation != null) return translation;
                }
                catch { }
            }
            return null;
        }

        protected override object ProvideInitialValue(System.IServiceProvider serviceProvider)
        {
            AddStrongRef();
            // The flag is set before the lookup so that later Catalog, Key or language changes
            // push values to the target; setters that run before this point only store their
            // value.
            afterInitialValueProvided = true;
            return GetCurrentTranslation();
        }

        void ITranslationChangeHandler.BeforeLanguageChange()
        {

        }

        void ITranslationChangeHandler.AfterLanguageChange()
        {
            UpdateTranslation();
        }
    }
}
