/*
 * Holds the progress text shown while the application is busy, raising a change notification only
 * when the new text differs by ordinal comparison, so repeated identical updates stay silent.
 */
using Mechanical3.MVVM;
using System;

namespace CalvoRa.ViewModels
{
    public class BusyViewModel : Mechanical3.MVVM.PropertyChangedBase
    {
        private string progressString;
        public BusyViewModel()
        {

        }

        public string ProgressString
        {
            get { return this.progressString; }
            set
            {
                if (false == string.Equals(this.progressString, value, StringComparison.Ordinal))
                {
                    this.progressString = value;
                    this.RaisePropertyChanged(nameof(this.ProgressString));
                }
            }
        }
    }
}
