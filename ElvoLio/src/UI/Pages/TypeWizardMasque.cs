/*
 * Names three wizard mask kinds: Complet, Usinage and Industriel.
 */
using System.Text.Json.Serialization;
using System.Windows.Controls;

namespace ElvoLio.UI.Pages
{
    public enum TypeWizardMasque
    {
        Complet,
        Usinage,
        Industriel
    }
}
