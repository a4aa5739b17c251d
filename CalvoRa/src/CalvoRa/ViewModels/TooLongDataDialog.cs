/*
 * Asks the user how to handle loaded data longer than 48 hours and returns the choice as a
 * Handling value. The dialog runs through UI.InvokeAsync. A call within 30 seconds of the last
 * answer gets that answer again without a new dialog, so the stored choice and time are shared by
 * all callers.
 */
using Mechanical3.MVVM;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CalvoRa.ViewModels
{
    public static class TooLongDataDialog
    {
        internal enum Handling { KeepFirst48Hours, KeepLast48Hours, DiscardAll }
        private static Handling lastTooLongDialogResult;
        /// <summary>
        /// Starts one day in the past, so the first call always shows the dialog.
        /// </summary>
        private static DateTime lastTooLongDialogOpenTime = DateTime.UtcNow - TimeSpan.FromDays(1);

        internal static Task<Handling> ShowTooLongDataQuestion()
        {
            return UI.InvokeAsync(() =>
            {
                if (DateTime.UtcNow - lastTooLongDialogOpenTime > TimeSpan.FromSeconds(30))
                {
                    MessageBoxResult result = MessageBox.Show("The data loaded was too long. Only a maximum of 48 hours may be loaded.\n\n" +
                        "Would you like to keep the first 48 hours?\n" +
                        "Yes: keep first 48 hours (and throw away the end)\n" +
                        "No: keep last 48 hours (and throw away the start)\n" +
                        "Cancel: do not load any data",
                        "Data too long", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    switch (result)
                    {
                        case MessageBoxResult.Yes:
                            lastTooLongDialogResult = Handling.KeepFirst48Hours;
                            break;

                        case MessageBoxResult.No:
                            lastTooLongDialogResult = Handling.KeepLast48Hours;
                            break;

                        // Cancel, or closing the box any other way, discards all the data.
                        default:
                            lastTooLongDialogResult = Handling.DiscardAll;
                            break;
                    }
                    // Stamped after the box closes, so the 30-second window counts from the user's
                    // answer, not from when the box opened.
                    lastTooLongDialogOpenTime = DateTime.UtcNow;
                }
                return lastTooLongDialogResult;
            });
        }
    }
}
