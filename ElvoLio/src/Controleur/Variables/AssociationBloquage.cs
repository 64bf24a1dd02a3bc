/*
 * Keeps a process-wide list of Bloquage entries, each pairing a WPF Grid with a flag, so other
 * code can mark grids and later look them up or unmark them. A grid named "gridTempSelect" is
 * treated as a container: lookup, add and remove act on its direct child Grids instead of on the
 * container itself. Adding skips grids that are already listed, so each grid appears at most once,
 * and new entries always have bloquer set to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables;

public static class AssociationBloquage
{
    public class Bloquage
    {
        public Grid? Element { get; set; }
        public bool bloquer { get; set; }

        public Bloquage(Grid? element, bool bloquer)
        {
            this.Element = element;
            this.bloquer = bloquer;
        }
    }

    /// <summary>
    /// Shared by every caller and created once by the static constructor; entries are matched by
    /// Grid reference, not by name.
    /// </summary>
    public static List<Bloquage> AssociationsBloquageElem { get; private set; }

    static AssociationBloquage()
    {
        AssociationsBloquageElem = new List<Bloquage>();
    }

    public static Bloquage? FindAssociationByBloquage(Grid? gridElement)
    {
        if (gridElement == null)
            return null;

        if (gridElement.Name == "gridTempSelect")
        {
            foreach (UIElement child in gridElement.Children)
            {
                if (child is Grid childGrid)
                {
                    // For the container, the first child that has an entry wins; e.g. children A
                    // (unlisted) and B (listed) return B's entry.
                    var match = AssociationsBloquageElem.FirstOrDefault(a => a.Element == childGrid);
                    if (match != null)
                        return match;
                }
            }
            return null;
        }

        return AssociationsBloquageElem.FirstOrDefault(a => a.Element != null && a.Element == gridElement);
    }

    public static void getAddUnBloquage(Grid? grid)
    {
        if (grid == null)
            return;

        if (grid.Name == "gridTempSelect")
        {
            foreach (var child in grid.Children)
            {
                // Recursing means a nested "gridTempSelect" child is expanded the same way.
                if (child is Grid childGrid)
                    getAddUnBloquage(childGrid);
            }
            return;
        }

        // Checking first keeps one entry per grid, so repeated calls leave a single entry.
        if (FindAssociationByBloquage(grid) == null)
            AssociationsBloquageElem.Add(new Bloquage(grid, true));
    }

    public static void getSuppUnBloquage(Grid? grid)
    {
        if (grid == null)
            return;

        if (grid.Name == "gridTempSelect")
        {
            foreach (var child in grid.Children)
            {
                if (child is Grid childGrid)
                    getSuppUnBloquage(childGrid);
            }
            return;
        }

        var association = FindAssociationByBloquage(grid);
        if (association != null)
            AssociationsBloquageElem.Remove(association);
    }
}
