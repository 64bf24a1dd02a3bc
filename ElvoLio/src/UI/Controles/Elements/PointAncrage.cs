namespace ElvoLio.UI.Controles.Elements
{
    // On définit un Enum pour les 9 points d'ancrage possible (8 points cardinaux et le centre)
    public enum PointAncrage
    {
        HautGauche,
        HautCentre,
        HautDroite,

        MilieuGauche,
        Centre,
        MilieuDroite,

        BasGauche,
        BasCentre,
        BasDroite
    }
}
