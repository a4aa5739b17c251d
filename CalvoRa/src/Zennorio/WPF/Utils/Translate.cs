/*
 * A markup extension that shows the translated string for Category and Key from this assembly's
 * translations, falling back to FallbackText and then to null. When it provides its initial value,
 * it stores itself in a static list and registers for language changes. Because WpfUtils holds
 * those handlers only weakly, this list is what keeps the extension alive. Later language changes,
 * or changes to Category, Key or FallbackText, push a fresh translation to the target. The strong
 * reference is dropped once the target is found collected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;

namespace Zennorio.WPF.Utils
{
    [MarkupExtensionReturnType(typeof(string))]
    public class Translate : TargetTrackingMarkupExtension, WpfUtils.IWeakLanguageChangedHandler
    {
        //
        // Strong references keep the markup extensions alive while their targets are alive, because the language changed
        // handlers are only referenced weakly. They are released when the target is found dead.
        //
        private static readonly List<Translate> strongRefs = new List<Translate>();

        private string _category;
        private string _key;
        private string _fallbackText;

        /// <summary>
        /// Stays false until ProvideInitialValue runs, so property setters applied during XAML
        /// parsing do not try to update a target that is not yet known.
        /// </summary>
        private bool afterInitialValueProvided;

        private void AddStrongRef()
        {
            lock (strongRefs) { strongRefs.Add(this); }
        }

        private void RemoveStrongRef()
        {
            lock (strongRefs) { strongRefs.Remove(this); }
        }

        public string Category
        {
            get => _category;
            set
            { 
                if (string.Equals(_category, value, StringComparison.Ordinal)) return;
                _category = value;
                UpdateTranslation();
            }
        }

        public string Key
        {
            get => _key;
            set
            { 
                if (string.Equals(_key, value, StringComparison.Ordinal)) return;
                _key = value;
                UpdateTranslation();
            }
        }

        public string FallbackText
        {
            get => _fallbackText;
            set
            {
                if (string.Equals(_fallbackText, value, StringComparison.Ordinal)) return;
                _fallbackText = value;
                UpdateTranslation();
            }
        }

        private void RegisterLanguageChangedHandler()
        {
            WpfUtils.Register(this);
        }

        void WpfUtils.IWeakLanguageChangedHandler.OnLanguageChanged() => UpdateTranslation();

        private Zennorio.Translation3.TranslationDictionary TranslationDictionary => WpfUtils.Translations.CurrentAssemblyTranslations;

        protected override object ProvideInitialValue(IServiceProvider serviceProvider)
        {
            AddStrongRef();
            // Registered only when the base asks for an initial value, so extensions that the base
            // returns as themselves are never kept alive by the static list.
            RegisterLanguageChangedHandler();
            afterInitialValueProvided = true;
            return GetCurrentTranslation();
        }

        protected sealed override void OnTargetDead() => RemoveStrongRef();

        private void UpdateTranslation()
        {
            if (!afterInitialValueProvided) return; // The initial value is returned by ProvideInitialValue.
            UpdateTarget(GetCurrentTranslation());
        }

        private string GetCurrentTranslation()
        {
            Zennorio.Translation3.TranslationDictionary translationDictionary = TranslationDictionary;
            if (translationDictionary != null && !string.IsNullOrEmpty(Key))
            {
                // A null result falls through to FallbackText.
                string translation = translationDictionary[Category, Key, false];
                if (translation != null) return translation;
            }

            // Whitespace-only fallback text counts as missing and yields null.
            if (!string.IsNullOrWhiteSpace(FallbackText)) return FallbackText;
            return null;
        }
    }
}
