/*
 * Bindable source that exposes the translation of one catalog and key, and tells bindings when to
 * re-read it. The Catalog and Key setters validate the name, store it, and raise change
 * notifications for that property and for Translation. The language subscription made in the
 * constructor raises Translation again through AfterLanguageChange. Notifications are marshalled
 * to the UI thread through UpdatableMarkupExtension.RunOnUI. Two instances compare equal when
 * catalog and key match under Translation.Comparer.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Zennorio.Translation2.WPF
{
    public class TranslationSource : INotifyPropertyChanged, ITranslationChangeHandler, IEquatable<TranslationSource>
    {
        /// <summary>
        /// These event-args objects are created once and reused for every notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs CatalogChangedEventArgs = new PropertyChangedEventArgs(nameof(Catalog));
        private static readonly PropertyChangedEventArgs KeyChangedEventArgs = new PropertyChangedEventArgs(nameof(Key));
        private static readonly PropertyChangedEventArgs TranslationChangedEventArgs = new PropertyChangedEventArgs(nameof(Translation));

        private string catalog, key;

        public TranslationSource(string catalogName, string translationKey)
        {
            Catalog = catalogName;
            Key = translationKey;
            Zennorio.Translation2.Translation.Current.Subscribe(this);
        }

        public string Catalog
        {
            get => catalog;
            set
            {
                // Validation runs before the equality check, so an invalid value throws even if it
                // matches the stored one.
                if (!Zennorio.Translation2.Translation.IsValidName(value)) throw new ArgumentException($"Invalid value: \"{value}\"!");
                if (!Zennorio.Translation2.Translation.Comparer.Equals(catalog, value))
                {
                    catalog = value;
                    RaisePropertyChanged(CatalogChangedEventArgs);
                    AfterLanguageChange();
                }
            }
        }

        public string Key
        {
            get => key;
            set
            {
                if (!Zennorio.Translation2.Translation.IsValidName(value)) throw new ArgumentException($"Invalid value: \"{value}\"!");
                if (!Zennorio.Translation2.Translation.Comparer.Equals(key, value))
                {
                    key = value;
                    RaisePropertyChanged(KeyChangedEventArgs);
                    AfterLanguageChange();
                }
            }
        }

        /// <summary>
        /// The value is not cached: each read queries Translation.Current, so bindings that re-read
        /// after a Translation notification get the current language's text.
        /// </summary>
        public string Translation => Zennorio.Translation2.Translation.Current.Get(catalog, key, null, true);

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                UpdatableMarkupExtension.RunOnUI(() => handler(this, args));
            }
        }

        public virtual void BeforeLanguageChange()
        {

        }

        public virtual void AfterLanguageChange()
        {
            RaisePropertyChanged(TranslationChangedEventArgs);
        }

        public virtual bool Equals(TranslationSource other)
        {
            if (other is null) return false;
            return Zennorio.Translation2.Translation.Comparer.Equals(catalog, other.catalog) && Zennorio.Translation2.Translation.Comparer.Equals(key, other.key);
        }

        public static bool operator ==(TranslationSource left, TranslationSource right)
        {
            // This branch also covers both operands being null. A null left with a non-null right
            // gives false, and a null right reaches Equals(TranslationSource), which returns
            // false.
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            else if (left is null)
            {
                return false;
            }
            return left.Equals(right);
        }

        public static bool operator !=(TranslationSource left, TranslationSource right) => !(left == right);

        public override bool Equals(object other)
        {
            if (!(other is TranslationSource that)) return false;
            return Equals(that);
        }

        /// <summary>
        /// The hash uses the same comparer as Equals, so equal instances hash alike. Because
        /// Catalog and Key are settable, the hash changes with them, so an instance must not be
        /// changed while it sits in a hashed collection.
        /// </summary>
        public override int GetHashCode() => Zennorio.Translation2.Translation.Comparer.GetHashCode(catalog) ^ Zennorio.Translation2.Translation.Comparer.GetHashCode(key);
    }
}
