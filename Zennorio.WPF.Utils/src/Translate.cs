/*
 * XAML markup extension that supplies a string looked up by category and key, and pushes a fresh
 * string into its targets when the language changes or a property is set after first use. The
 * first provided value registers the instance with WpfUtils, which holds it only weakly, and adds
 * it to a static list that keeps it alive. OnTargetDead removes it from that list once all targets
 * are gone. Lookups fall back to FallbackText, then to null.
 */
using Zennorio.Translation3;
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace Zennorio.WPF.Utils
{
    [MarkupExtensionReturnType(typeof(string))]
    public class Translate : TargetTrackingMarkupExtension, WpfUtils.IWeakLanguageChangedHandler
    {
        private string _category;
        private string _key;
        private string _fallbackText;
        private bool afterInitialValueProvided = false;

        /// <summary>
        /// Keeps each instance in use reachable so the weak registration in WpfUtils does not let
        /// it be collected while targets still need updates; locked because it is shared by all
        /// instances.
        /// </summary>
        private static readonly List<Translate> strongRefs = new List<Translate>();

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

        public string Category
        {
            get => _category;
            set
            {
                // Ordinal comparison, so setting the same value causes no refresh; before the
                // first value is provided, UpdateTranslation only returns.
                if (string.Equals(_category, value, StringComparison.Ordinal))
                {
                    return;
                }

                _category = value;
                UpdateTranslation();
            }
        }

        public string Key
        {
            get => _key;
            set
            {
                if (string.Equals(_key, value, StringComparison.Ordinal))
                {
                    return;
                }

                _key = value;
                UpdateTranslation();
            }
        }

        public string FallbackText
        {
            get => _fallbackText;
            set
            {
                if (string.Equals(_fallbackText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _fallbackText = value;
                UpdateTranslation();
            }
        }

        private void RegisterLanguageChangedHandler()
        {
            WpfUtils.Register(this);
        }

        /// <summary>
        /// Called by WpfUtils for each live registered handler after the language changes.
        /// </summary>
        void WpfUtils.IWeakLanguageChangedHandler.OnLanguageChanged()
        {
            UpdateTranslation();
        }

        private TranslationDictionary TranslationDictionary => WpfUtils.Translations.CurrentAssemblyTranslations;

        protected override object ProvideInitialValue(IServiceProvider serviceProvider)
        {
            // A template or style provides values for several targets through one instance,
            // which is kept and registered once.
            if (!afterInitialValueProvided)
            {
                AddStrongRef();
                RegisterLanguageChangedHandler();
            }
            afterInitialValueProvided = true;
            return GetCurrentTranslation();
        }

        protected sealed override void OnTargetDead()
        {
            RemoveStrongRef();
        }

        private void UpdateTranslation()
        {
            if (!afterInitialValueProvided)
            {
                // Nothing is tracked yet, so there are no targets to update.
                return;
            }

            UpdateTarget(GetCurrentTranslation());
        }

        private string GetCurrentTranslation()
        {
            TranslationDictionary dict = TranslationDictionary;
            // An empty Key skips the lookup; a null lookup result falls through to FallbackText.
            if (dict != null && !string.IsNullOrEmpty(Key))
            {
                string result = dict[Category, Key, false];
                if (result != null)
                {
                    return result;
                }
            }

            // Example: a key missing from the dictionary with FallbackText "Save" yields "Save"; a
            // FallbackText of only spaces yields null.
            if (!string.IsNullOrWhiteSpace(FallbackText))
            {
                return FallbackText;
            }

            return null;
        }
    }
}
