/*
 * Prints each license read from the file named by the first argument, then the dongle numbers, and
 * returns 1 only when no argument is given. A failed or partial load is reported but does not stop
 * the listing of whatever licenses were read.
 */
using System;
using torneTec.SessionManagerGUI.Licensing;

namespace ListLicenses
{
    /// <summary>
    /// Lists the licenses of a runtime license file and its dongles.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ListLicenses <license file>");
                return 1;
            }

            var file = new RuntimeLicenseFile();
            Console.WriteLine(file.TryLoad(args[0])
                ? "Every line was read."
                : "The file could not be read, or not every line of it.");

            foreach (var license in file.RuntimeLicenses)
            {
                // A permanent license prints "permanent" in place of its expiration date, and "
                // expired" is appended only for expired licenses.
                Console.WriteLine("{0} {1} {2} {3} dongle {4} version {5} {6}{7}",
                    license.IsActive ? "active  " : "inactive",
                    license.Name,
                    license.KindAsString,
                    license.TypeAsString,
                    license.DongleNumber,
                    license.Version,
                    license.IsPermanent ? "permanent" : license.ExpirationDate,
                    license.IsExpired ? " expired" : "");
            }

            Console.WriteLine("Dongles: {0}", string.Join(", ", file.GetDongles()));
            return 0;
        }
    }
}
