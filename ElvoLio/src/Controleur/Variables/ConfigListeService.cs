/*
 * Stores user-defined lists in an XML file under Control_Utils.configDir, with one Combobox
 * element per list carrying its settings as attributes and its entries as Item children. The
 * constructor runs Initialiser, which creates the folder and an empty skeleton or converts an
 * older line-based file, then records the path in AppConfig, so later calls can rely on the file
 * being there. Every public operation reloads the file, applies one change and saves it, so no
 * document is held between calls. Failures are caught and stored in DernierMessageErreur, which
 * each operation clears first, instead of being thrown.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System.IO;
using System.Xml.Linq;

namespace ElvoLio.Controleur.Variables
{
    /// <summary>
    /// Carries one list's settings as strings; "NaN" marks an unset option and Items holds the
    /// list's entries in file order.
    /// </summary>
    public class ListeConfig
    {
        public string Name { get; set; } = "";
        public string Titre { get; set; } = "";

        public string Colonne { get; set; } = "NaN";
        public string Doublon { get; set; } = "NaN";
        public string Trier { get; set; } = "NaN";
        public string Remplit { get; set; } = "NaN";
        public string Manuel { get; set; } = "NaN";
        public string Like { get; set; } = "NaN";
        public List<string> Items { get; set; } = new List<string>();

        /// <summary>
        /// Reads Liste elements whose settings are child elements, unlike the attribute form
        /// ListesConfigService writes; Items stays empty, a missing Titre becomes "Nouvelle liste"
        /// and other missing values fall back to "" or "NaN". Load errors are not caught here and
        /// reach the caller.
        /// </summary>
        public static List<ListeConfig> LoadFromXml(string path)
        {
            var doc = XDocument.Load(path);
            return doc.Descendants("Liste")
                .Select(x => new ListeConfig
                {
                    Name = x.Element("Name")?.Value ?? "",
                    Titre = x.Element("Titre")?.Value ?? "Nouvelle liste",
                    Colonne = x.Element("Colonne")?.Value ?? "NaN",
                    Doublon = x.Element("Doublon")?.Value ?? "NaN",
                    Trier = x.Element("Trier")?.Value ?? "NaN",
                    Remplit = x.Element("Remplit")?.Value ?? "NaN",
                    Manuel = x.Element("Manuel")?.Value ?? "NaN",
                    Like = x.Element("Like")?.Value ?? "NaN"
                })
                .ToList();
        }
    }

    public class ListesConfigService
    {
        /// <summary>
        /// Recomputed on each access, so it follows Control_Utils.configDir if that value changes.
        /// </summary>
        private string ConfigPath => Path.Combine(Control_Utils.configDir, "config.config");
        // Flag optionnel pour savoir si une erreur a eu lieu pendant la manipulation du service
        public string DernierMessageErreur { get; private set; } = "";
        /// <summary>
        /// Stays true after a failed operation until the next call clears the message.
        /// </summary>
        public bool PossedeErreur => !string.IsNullOrEmpty(DernierMessageErreur);

        public ListesConfigService()
        {
            Initialiser();
        }

        public void Initialiser()
        {
            DernierMessageErreur = "";
            try
            {
                if (!Directory.Exists(Control_Utils.configDir))
                {
                    Directory.CreateDirectory(Control_Utils.configDir);
                }

                // A missing file gets the root Config element with an empty Comboboxes section,
                // which every other method navigates to.
                if (!File.Exists(ConfigPath))
                {
                    var doc = new XDocument(
                        new XElement("Config",
                            new XAttribute("Version", "1.0"),
                            new XAttribute("Developpement", "CalleLin"),
                            new XAttribute("Type", "Config"),
                            new XElement("Comboboxes")
                        )
                    );
                    doc.Save(ConfigPath);
                }
                else
                {
                    // Vérification si le fichier existant est un ancien format
                    bool estAncienFormat = false;
                    // Parsing serves only as a format test: a file that is not well-formed XML is
                    // taken to be the older line-based format.
                    try
                    {
                        XDocument.Load(ConfigPath);
                    }
                    catch
                    {
                        estAncienFormat = true;
                    }

                    if (estAncienFormat)
                    {
                        MigrerAncienConfigVersXml(ConfigPath);
                    }
                }

                // Runs after creation or migration, so the saved setting points at the file in its
                // current format; a failure while saving AppConfig is caught below like any other.
                AppConfig.Current.Fichier.urlFichierConfig = ConfigPath;
                AppConfig.Save();
            }
            catch (Exception ex)
            {
                DernierMessageErreur = ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the file from lines whose fields are separated by '¶': "Combobox" lines become
        /// list elements and "comboItem" lines add an Item to the list named in their For field.
        /// Any exception before the final Save leaves the old file untouched and records a message
        /// prefixed for migration.
        /// </summary>
        private void MigrerAncienConfigVersXml(string configPath)
        {
            try
            {
                XDocument doc = new XDocument(
                    new XElement("Config",
                        new XAttribute("Version", "1.0"),
                        new XAttribute("Developpement", "CalleLin"),
                        new XAttribute("Type", "Config"),
                        new XElement("Comboboxes")
                    )
                );

                string[] contenuAncien = File.ReadAllLines(configPath, System.Text.Encoding.UTF8);
                var combosNode = doc.Root?.Element("Comboboxes");
                if (combosNode == null) return;

                foreach (string ligne in contenuAncien)
                {
                    string[] champs = ligne.Split('¶');
                    // The field-count check guards the indexed reads, and shorter or unknown lines
                    // are skipped. E.g.
                    // "Combobox¶Name=Liste1¶Colonne=2¶Doublon=NaN¶Trier=NaN¶Remplit=NaN¶Manuel=NaN"
                    // has 7 fields, so Like becomes "NaN" and Titre is empty.
                    if (champs[0] == "Combobox" && champs.Length >= 7)
                    {
                        // Each prefix such as "Name=" is removed wherever it occurs in the field,
                        // not only at its start.
                        var newEl = new XElement("Combobox",
                            new XAttribute("Name", champs[1].Replace("Name=", "")),
                            new XAttribute("Colonne", champs[2].Replace("Colonne=", "")),
                            new XAttribute("Doublon", champs[3].Replace("Doublon=", "")),
                            new XAttribute("Trier", champs[4].Replace("Trier=", "")),
                            new XAttribute("Remplit", champs[5].Replace("Remplit=", "")),
                            new XAttribute("Manuel", champs[6].Replace("Manuel=", "")),
                            new XAttribute("Like", champs.Length > 7 ? champs[7].Replace("Like=", "") : "NaN"),
                            new XAttribute("Titre", "")
                        );
                        combosNode.Add(newEl);
                    }
                    else if (champs[0] == "comboItem" && champs.Length >= 3)
                    {
                        string forList = champs[1].Replace("For=", "");
                        string itemText = champs[2].Replace("Text=", "");
                        // Items attach to the first already-converted list with that name, so a
                        // comboItem line must come after its Combobox line; an item for an unknown
                        // list is dropped.
                        var targetCombo = combosNode.Elements("Combobox")
                                                    .FirstOrDefault(x => x.Attribute("Name")?.Value == forList);
                        if (targetCombo != null)
                        {
                            targetCombo.Add(new XElement("Item", itemText));
                        }
                    }
                }
                doc.Save(configPath);
            }
            catch (Exception ex)
            {
                DernierMessageErreur = "Erreur lors de la migration du fichier : " + ex.Message;
            }
        }

        /// <summary>
        /// Returns an empty list when the file is absent, and a partial or empty one when reading
        /// fails, with the reason in DernierMessageErreur. Missing attributes fall back to "NaN",
        /// or to "" for Name and Titre.
        /// </summary>
        public List<ListeConfig> ObtenirToutesLesListes()
        {
            DernierMessageErreur = "";
            List<ListeConfig> listes = new List<ListeConfig>();
            if (!File.Exists(ConfigPath)) return listes;

            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var nodes = doc.Root?.Element("Comboboxes")?.Elements("Combobox");

                if (nodes != null)
                {
                    foreach (var node in nodes)
                    {
                        ListeConfig liste = new ListeConfig
                        {
                            Name = node.Attribute("Name")?.Value ?? "",
                            Colonne = node.Attribute("Colonne")?.Value ?? "NaN",
                            Doublon = node.Attribute("Doublon")?.Value ?? "NaN",
                            Trier = node.Attribute("Trier")?.Value ?? "NaN",
                            Remplit = node.Attribute("Remplit")?.Value ?? "NaN",
                            Manuel = node.Attribute("Manuel")?.Value ?? "NaN",
                            Like = node.Attribute("Like")?.Value ?? "NaN",
                            Titre = node.Attribute("Titre")?.Value ?? ""
                        };

                        // Item order in the file becomes the order of Items.
                        foreach (var item in node.Elements("Item"))
                        {
                            liste.Items.Add(item.Value);
                        }
                        listes.Add(liste);
                    }
                }
            }
            catch (Exception ex)
            {
                DernierMessageErreur = ex.Message;
            }
            return listes;
        }

        /// <summary>
        /// Appends a Combobox named "Liste" plus the index, e.g. 4 gives "Liste4", with column "0"
        /// and every other option "NaN"; through ListeConfig's defaults the returned object matches
        /// what was written. Existing names are not consulted, and where two lists share a name the
        /// name-based methods below act on the first. On failure null is returned.
        /// </summary>
        public ListeConfig? AjouterNouvelleListe(int newIndex)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                string newId = $"Liste{newIndex}";

                var newEl = new XElement("Combobox",
                    new XAttribute("Name", newId),
                    new XAttribute("Colonne", "0"),
                    new XAttribute("Doublon", "NaN"),
                    new XAttribute("Trier", "NaN"),
                    new XAttribute("Remplit", "NaN"),
                    new XAttribute("Manuel", "NaN"),
                    new XAttribute("Like", "NaN"),
                    new XAttribute("Titre", "")
                );

                // If Root or Comboboxes is absent nothing is added, yet the file is still saved
                // and a result returned.
                doc.Root?.Element("Comboboxes")?.Add(newEl);
                doc.Save(ConfigPath);

                return new ListeConfig { Name = newId, Colonne = "0" };
            }
            catch (Exception ex)
            {
                DernierMessageErreur = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Removes only the first list whose Name matches; an unknown name leaves the file
        /// unchanged and unsaved.
        /// </summary>
        public void SupprimerListe(string nomListe)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var targetEl = doc.Root?.Element("Comboboxes")
                                      ?.Elements("Combobox")
                                      .FirstOrDefault(x => x.Attribute("Name")?.Value == nomListe);
                if (targetEl != null)
                {
                    targetEl.Remove();
                    doc.Save(ConfigPath);
                }
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; }
        }

        /// <summary>
        /// SetAttributeValue adds the attribute when absent and removes it when valeur is null;
        /// e.g. ("Liste2", "Titre", "Villes") sets that list's title.
        /// </summary>
        public void MettreAJourAttribut(string nomListe, string nomAttribut, string valeur)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var targetEl = doc.Root?.Element("Comboboxes")
                                      ?.Elements("Combobox")
                                      .FirstOrDefault(x => x.Attribute("Name")?.Value == nomListe);
                if (targetEl != null)
                {
                    targetEl.SetAttributeValue(nomAttribut, valeur);
                    doc.Save(ConfigPath);
                }
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; }
        }

        /// <summary>
        /// Items are appended at the end, and the same value can be added more than once.
        /// </summary>
        public void AjouterItemAListe(string nomListe, string valeur)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var targetEl = doc.Root?.Element("Comboboxes")
                                      ?.Elements("Combobox")
                                      .FirstOrDefault(x => x.Attribute("Name")?.Value == nomListe);
                if (targetEl != null)
                {
                    targetEl.Add(new XElement("Item", valeur));
                    doc.Save(ConfigPath);
                }
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; }
        }

        /// <summary>
        /// Only the first Item with exactly that text is removed, so duplicates need one call each.
        /// </summary>
        public void SupprimerItemDeListe(string nomListe, string valeur)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var targetEl = doc.Root?.Element("Comboboxes")
                                      ?.Elements("Combobox")
                                      .FirstOrDefault(x => x.Attribute("Name")?.Value == nomListe);
                if (targetEl != null)
                {
                    var itemToRemove = targetEl.Elements("Item")
                                               .FirstOrDefault(x => x.Value == valeur);
                    if (itemToRemove != null)
                    {
                        itemToRemove.Remove();
                        doc.Save(ConfigPath);
                    }
                }
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; }
        }

        /// <summary>
        /// Rewrites the Combobox children in the order given and renames them Liste1, Liste2 and so
        /// on by position. E.g. ["Liste3", "Liste1"] makes the former Liste3 "Liste1" and the
        /// former Liste1 "Liste2". Lists whose names are absent from the argument are not re-added
        /// and so are gone after the save, and a repeated name matches nothing the second time.
        /// </summary>
        public void ReordonnerListes(List<string> ancienOrdreNoms)
        {
            DernierMessageErreur = "";
            try
            {
                XDocument doc = XDocument.Load(ConfigPath);
                var combosNode = doc.Root?.Element("Comboboxes");
                if (combosNode != null)
                {
                    // Nodes are captured before RemoveAll and a matched node leaves the snapshot,
                    // so renaming one cannot match a later name in the loop: lookups use this
                    // snapshot, and each node is matched once.
                    var nodes = combosNode.Elements("Combobox").ToList();
                    // RemoveAll clears every child and attribute of Comboboxes, not only the
                    // Combobox elements.
                    combosNode.RemoveAll();
                    int nouvelIndex = 1;
                    foreach (var oldName in ancienOrdreNoms)
                    {
                        var nodeToMove = nodes.FirstOrDefault(x => x.Attribute("Name")?.Value == oldName);
                        if (nodeToMove != null)
                        {
                            nodes.Remove(nodeToMove);
                            nodeToMove.SetAttributeValue("Name", $"Liste{nouvelIndex}");
                            combosNode.Add(nodeToMove);
                            nouvelIndex++;
                        }
                    }
                    doc.Save(ConfigPath);
                }
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; }
        }

        /// <summary>
        /// Overwrites any file already at the destination; returns false, with the message stored,
        /// on failure.
        /// </summary>
        public bool ExporterConfig(string destinationPath)
        {
            DernierMessageErreur = "";
            try { File.Copy(ConfigPath, destinationPath, true); return true; }
            catch (Exception ex) { DernierMessageErreur = ex.Message; return false; }
        }

        /// <summary>
        /// Overwrites the current file with the source, then migrates it in place if it is not XML.
        /// Migration records its failures without throwing, so true can come back with
        /// PossedeErreur set.
        /// </summary>
        public bool ImporterConfig(string sourcePath)
        {
            DernierMessageErreur = "";
            try
            {
                File.Copy(sourcePath, ConfigPath, true);

                bool estAncienFormat = false;
                try { XDocument.Load(ConfigPath); }
                catch { estAncienFormat = true; }

                if (estAncienFormat)
                {
                    MigrerAncienConfigVersXml(ConfigPath);
                }

                return true;
            }
            catch (Exception ex) { DernierMessageErreur = ex.Message; return false; }
        }
    }
}
