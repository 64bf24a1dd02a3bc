using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ElvoLio.Controleur.Indispensable
{
    public class ThemeConfig
    {
        public string Nom { get; set; }
        public string Categorie { get; set; }
        public Dictionary<string, string> Couleurs { get; set; }
    }

    public static class ThemeManager
    {
        // On garde une trace du dictionnaire pour pouvoir le supprimer si on change de thème
        private static ResourceDictionary _dictionnaireThemeActuel;

        public static void AppliquerTheme(string nomFichierJson)
        {
            // 1. Supprimer l'ancien thème des ressources pour le remplacer proprement
            if (_dictionnaireThemeActuel != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(_dictionnaireThemeActuel);
                _dictionnaireThemeActuel = null;
            }

            // Si c'est "Défaut", on s'arrête là (ce sont les couleurs du Style.xaml qui s'appliquent)
            if (string.IsNullOrEmpty(nomFichierJson) || nomFichierJson == "Défaut")
            {
                return;
            }

            // 2. Identifier le fichier du thème à appliquer
            string dossierThemes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes");
            string cheminFichier = Path.Combine(dossierThemes, nomFichierJson);

            if (!File.Exists(cheminFichier))
            {
                return;
            }

            // 3. Lire et désérialiser le JSON
            try
            {
                string jsonContenu = File.ReadAllText(cheminFichier);
                // Property names must match ThemeConfig exactly; System.Text.Json is
                // case-sensitive by default here.
                var config = JsonSerializer.Deserialize<ThemeConfig>(jsonContenu);

                if (config != null && config.Couleurs != null)
                {
                    ResourceDictionary nouveauDictionnaire = new ResourceDictionary();

                    // 4. Construire le dictionnaire de ressources dynamiquement
                    foreach (var item in config.Couleurs)
                    {
                        string cleRessource = item.Key;
                        string valeurCouleur = item.Value; // Ex: "#FF1A202C" ou "Red"

                        try
                        {
                            // Conversion de la chaîne en objet Color WPF
                            var convertedColor = ColorConverter.ConvertFromString(valeurCouleur);
                            // Values that convert to something other than a Color are skipped
                            // silently, and parse errors are only traced.
                            if (convertedColor is Color couleurWpf)
                            {
                                // Encapsulation dans un pinceau
                                SolidColorBrush pinceau = new SolidColorBrush(couleurWpf);

                                // On "fige" l'objet pour optimiser la mémoire (WPF ne le modifiera jamais)
                                pinceau.Freeze();

                                // Ajout au dictionnaire de ressources temporaire
                                nouveauDictionnaire[cleRessource] = pinceau;
                            }
                        }
                        catch (Exception exCouleur)
                        {
                            System.Diagnostics.Trace.WriteLine($"Erreur conversion couleur {cleRessource} : {exCouleur.Message}");
                            // On continue la boucle même si une couleur déconne
                        }
                    }

                    // 5. Appliquer les ressources globales à l'application
                    // Le Add() va automatiquement écraser les clés existantes du Style.xaml
                    Application.Current.Resources.MergedDictionaries.Add(nouveauDictionnaire);

                    // On mémorise pour pouvoir le retirer plus tard
                    _dictionnaireThemeActuel = nouveauDictionnaire;
                }
            }
            catch (Exception ex)
            {
                // Si le JSON est corrompu, on ne fait rien, le dictionnaire n'est pas ajouté,
                // donc Style.xaml sert de secours !
                System.Diagnostics.Trace.WriteLine($"Erreur chargement thème : {ex.Message}");
            }
        }
    }
}
