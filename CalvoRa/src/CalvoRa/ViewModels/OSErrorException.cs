/*
 * Marks an exception that came from the operating system, such as file, I/O, security, access or
 * path errors, by wrapping it as the inner exception. IsIn then lets callers find such a wrapper
 * anywhere within another exception.
 */
using System;
using System.IO;
using System.Security;

namespace CalvoRa.ViewModels
{
    public class OSErrorException : Exception
    {
        internal OSErrorException(Exception osError) : base(null, osError) { }

        /// <summary>
        /// FileNotFoundException, DirectoryNotFoundException and PathTooLongException derive from
        /// IOException, so that test alone already matches them.
        /// </summary>
        internal static bool IsOSErrorExceptionType(Exception ex) =>
            ex is FileNotFoundException ||
            ex is IOException ||
            ex is SecurityException ||
            ex is DirectoryNotFoundException ||
            ex is UnauthorizedAccessException ||
            ex is PathTooLongException;

        public static bool IsIn(Exception ex, out Exception osError)
        {
            var found = MessageBoxFactory.FindFirstExceptionOfType<OSErrorException>(ex);
            if (found != null)
            {
                osError = found.InnerException; // no null ref exception!!
                return true;
            }

            osError = null;
            return false;
        }
    }
}
