namespace ElvoLio.Controleur.GenerateursCNC
{
    /// <summary>
    /// Turns the shapes on a canvas into a machine program as text.
    /// </summary>
    public interface ICncGenerateur
    {
        // On passe directement le Canvas (composant WPF) pour que le générateur puisse
        // aller chercher les Enfants (Lignes, Cercles, Polylignes XRF) et les rotations
        string GenererCodeUsinage(System.Windows.Controls.Canvas canvas, double hauteurCanvasMm);
    }
}
