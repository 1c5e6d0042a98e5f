/*
 * Stand-in for the maker's InovarMais.Core assembly, which no registry serves: the application
 * enum and the two extensions that src/ calls.
 */
using System;
using System.Globalization;

namespace InovarMais.Core.Shared
{
    public enum AppItem { Profissional = 1, EnsinoBasico = 2, EnsinoSuperior = 3 }
}

namespace InovarMais.Core.Extensions
{
    public static class Extensions
    {
        public static string To_ddmmyyyy_ZeroPadded(this DateTime date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
    }
}
