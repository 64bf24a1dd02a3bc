using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using ElvoLio.UI.Controles.Elements;
using Button = System.Windows.Controls.Button;

namespace ElvoLio;

/// <summary>
/// Logique d'interaction pour W_Principal
/// </summary>
public partial class W_Principal : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
{
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IStyleConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 280:
                ((Button)target).Click += BtnParametresMachine_Click;
                break;
        }
    }

    private class MetaElementCible
    {
        public FrameworkElement Element { get; set; }
        public FrameworkElement ConteneurParent { get; set; }
        public bool EstTexte { get; set; }
        public ExtractionStyle StyleTexte { get; set; }
        public Rect Bounds { get; set; }
        public AssociationManagerCode AssoCode { get; set; }
        public Transform TransformGlobal { get; set; }
    }

    public class CsvRow
    {
        public string[] Columns { get; set; }
    }
}
