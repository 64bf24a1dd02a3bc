/*
 * Returns the names of all system font families, sorted, by listing them on a separate STA thread
 * and blocking the caller with Join until that thread finishes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;

namespace ElvoLio.UI.Gestion
{
    public class Gestion_Font
    {
        public static List<string> GetAllFonts()
        {
            List<string>? fonts = null;

            var thread = new Thread(() =>
            {
                fonts = Fonts.SystemFontFamilies
                             .Select(f => f.Source)
                             .OrderBy(f => f)
                             .ToList();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return fonts;
        }
    }
}
