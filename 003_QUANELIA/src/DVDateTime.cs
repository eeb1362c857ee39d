/*
 * Reports whether a string matches any of three patterns: all digits; a name starting with a
 * letter, underscore, # or one of the listed accented letters; or digits, whitespace, then such a
 * name. The check is exposed to COM through IDVDateTime. Only the first pattern is anchored at the
 * end, so the other two need just a matching prefix.
 */
using System;
using System.Text.RegularExpressions;

namespace QUANELIA
{
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public interface IDVDateTime
    {
        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        bool IsDisplaySpecial(string ToCheck);
    }

    [System.Runtime.InteropServices.Guid("176DF28C-8323-4862-ACA5-CBEB92160F3B")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class DVDateTime : IDVDateTime
    {
        public bool IsDisplaySpecial(string ToCheck)
        {
            for (int i = 0; i < _RegexSpecial.Length; i++)
            {
                Match m = _RegexSpecial[i].Match(ToCheck);
                // A failed match has no captures, so this test amounts to m.Success. "12 x" passes
                // on the third pattern and "abc def" on the second, while "12x" fails all three.
                if (m.Captures.Count != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Static and compiled once, then shared by every instance.
        /// </summary>
        private static Regex[] _RegexSpecial = new Regex[] {
			new Regex("^[0-9]+$",RegexOptions.Compiled),
			new Regex("^[a-zA-Z_#ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜáíóúñÑ][a-zA-Z_#@ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜáíóúñÑ\\.]*",RegexOptions.Compiled),
			new Regex("^[0-9]+\\s[a-zA-Z_#ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜáíóúñÑ][a-zA-Z_#@ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜáíóúñÑ\\.]*",RegexOptions.Compiled)
		};
    }
}
