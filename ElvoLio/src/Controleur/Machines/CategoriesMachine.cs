namespace ElvoLio.Controleur.Machines
{
    // Un petit dictionnaire pour éviter les chaînes magiques !
    // ex: CategoriesMachine.Gravure au lieu de "Gravure"
    public static class CategoriesMachine
    {
        /// <summary>
        /// Category names are compared as strings, so renaming a value breaks any stored or
        /// configured category that uses the old text.
        /// </summary>
        public const string Imprimantes = "Imprimantes";      // Spouleur Windows
        public const string JetEncre = "JetEncre";            // Roland MPX, SRM, ect...
        public const string Gravure = "Gravure";              // Graveurs Stampelec et sojet
        public const string Traceur = "Traceur";              // Futuram, Unono...
        public const string PrintAndCut = "PrintAndCut";      // Roland
        public const string Banderolage = "Banderolage";      // CT Techno
        public const string Laser = "Laser";                  // Balema, ect...
    }
}
