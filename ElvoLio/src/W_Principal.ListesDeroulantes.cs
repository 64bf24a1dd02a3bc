/*
 * Builds the panel of drop-down lists from the list configuration and the rows read from the
 * spreadsheet, then runs a cascade in which a choice in one data-driven list narrows the next one.
 * SynchroniserListesDeroulantes loads the rows into dataOrigine and creates one combo box or text
 * box per configured list. It registers each combo in AssociationManagerColonne, indexes its
 * column into AssociationManagerListe and fills the lowest-numbered data-driven list.
 * ComboBoxListe_SelectionChanged then clears the higher lists, filters dataOrigine by the choices
 * so far, refills the next list and pushes the first matching row into the variable mappings. The
 * filter methods return lazy row indices that only make sense against the dataOrigine from the
 * last synchronisation.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Controleur.Variables;
using ElvoLio.Settings;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio;

/// <summary>
/// Interface logique pour W_Principal.xaml
/// </summary>
public partial class W_Principal : Window
{
    public void SynchroniserListesDeroulantes()
    {
        try
        {
            // Both the feature switch and the user permission must allow it; otherwise the method
            // returns before touching the existing lists.
            bool PeutSynchro = Control_Utils.FonctionnaliteAutorisee("Synchro");
            if (!UtilisateurManager.PeutFaire("Princ_SyncExcel") || !PeutSynchro)
                return;

            // When the configured file is missing, nothing is rebuilt, no message is shown and the
            // list area is not made visible.
            if (File.Exists(AppConfig.Current.Fichier.urlFichierConfig))
            {
                var excelService = new ExcelDataService();

                // 2. Utilisation directe des propriétés du service
                if (excelService.PossedeErreur)
                {
                    // A load error stops the rebuild here, before the current lists or indexes are
                    // cleared, so the previous state stays on screen.
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", excelService.DernierMessageErreur, "erreur");
                    return;
                }

                var rawData = excelService.ObtenirToutesLesLignes();

                if (rawData.Count > 0)
                {
                    // The first row returned is dropped as a header, so with 11 rows dataOrigine
                    // holds 10 and index 0 is the second row; every row index used later refers to
                    // this list.
                    dataOrigine = rawData.Skip(1).Select(row => new CsvRow { Columns = row }).ToList();
                }
                else
                {
                    dataOrigine = new List<CsvRow>();
                }


                if (st_Parent_Liste != null)
                {
                    st_Parent_Liste.Children.Clear();
                }

                // The column index is rebuilt from scratch below, so stale entries from a previous
                // synchronisation are dropped first.
                AssociationManagerListe.AssociationsColonnePosition.Clear();

                var listeConfigService = new ListesConfigService();
                var listesConfig = listeConfigService.ObtenirToutesLesListes();

                // A configuration error is reported but does not stop the build; the loop then
                // runs over whatever listesConfig holds.
                if (listeConfigService.PossedeErreur)
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", $"Erreur de configuration : {listeConfigService.DernierMessageErreur}", "erreur");
                }

                foreach (var config in listesConfig)
                {
                    var sp_ParentName = new StackPanel { Margin = AppConfig.Current.Liste.marginListe };

                    TextBlock tb_Nom = new TextBlock
                    {
                        Text = config.Titre,
                        FontSize = AppConfig.Current.Liste.fontSizeListe
                    };
                    // Resource references rather than fixed values let the title follow later
                    // changes to these resources.
                    tb_Nom.SetResourceReference(TextBlock.FontFamilyProperty, "Fredoka");
                    tb_Nom.SetResourceReference(TextBlock.ForegroundProperty, "Couleur_Text_Liste");
                    sp_ParentName.Children.Add(tb_Nom);

                    // A Manuel value containing "NaN" gives an editable combo box; any other value
                    // gives a free text box with no list behind it.
                    if (config.Manuel.Contains("NaN"))
                    {
                        ComboBox cb_Dynamique = new ComboBox
                        {
                            Name = config.Name,
                            IsEditable = true,
                            FontSize = AppConfig.Current.Liste.fontSizeItemListe,
                            Width = AppConfig.Current.Liste.widthListe,
                            Padding = new Thickness(5),
                            Margin = AppConfig.Current.Liste.marginItemListe,
                        };
                        cb_Dynamique.SetResourceReference(ComboBox.ForegroundProperty, "Couleur_Texte_Principal");
                        cb_Dynamique.SetResourceReference(StyleProperty, "ComboBoxStyle");

                        // Each combo gets its own item container style so that its items use the
                        // dynamic list colour and left, centred content.
                        Style style = new Style(typeof(ComboBoxItem));

                        style.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty,
                                                           new DynamicResourceExtension("Couleur_Text_Liste_Deroualnte")));
                        style.Setters.Add(new Setter(ComboBoxItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
                        style.Setters.Add(new Setter(ComboBoxItem.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                        cb_Dynamique.ItemContainerStyle = style;
                        // Colonne is 1-based in the configuration: "3" becomes index 2. An
                        // unparsable value leaves 0, so the stored index is -1, which the indexing
                        // loop below skips.
                        int.TryParse(config.Colonne, out int colonne);
                        chargerComboBoxPretRemplit(cb_Dynamique, config);
                        // The tuple holds the combo, the zero-based column, then Doublon, Trier,
                        // Remplit and Like as Item3 to Item6; later code reads Item2, Item5 and
                        // Item6 by position.
                        AssociationManagerColonne.AssociationsListeEtColonne.Add(new Tuple<ComboBox, int, string, string, string, string>(cb_Dynamique, colonne - 1, config.Doublon, config.Trier, config.Remplit, config.Like));

                        cb_Dynamique.SelectionChanged += ComboBoxListe_SelectionChanged;
                        cb_Dynamique.PreviewMouseDown += ComboBox_PreviewMouseDown;
                        // The hookup waits for Loaded because the editable text box inside the
                        // template is only found once the template has been applied.
                        cb_Dynamique.Loaded += (sender, e) =>
                        {
                            ComboBox_TextChanged(cb_Dynamique);
                        };

                        sp_ParentName.Children.Add(cb_Dynamique);
                    }
                    else
                    {
                        // Direct text entries are not added to the column associations, so they
                        // take no part in the cascade or the filters.
                        TextBox tx_Name = new TextBox
                        {
                            Name = config.Name,
                            FontSize = AppConfig.Current.Liste.fontSizeItemListe,
                            Width = AppConfig.Current.Liste.widthListe,
                            Height = AppConfig.Current.Liste.heightListe,
                            Margin = AppConfig.Current.Liste.marginItemListe
                        };
                        tx_Name.SetResourceReference(StyleProperty, "TextBox_Modif");
                        tx_Name.SetResourceReference(BackgroundProperty, "Couleur_Back_TextBox");
                        tx_Name.SetResourceReference(BorderBrushProperty, "Couleur_Border_Textbox");
                        tx_Name.TextChanged += TextBoxListeDirecte_TextChanged;
                        sp_ParentName.Children.Add(tx_Name);
                    }

                    if (st_Parent_Liste != null)
                    {
                        st_Parent_Liste.Children.Add(sp_ParentName);
                    }
                }

                // The list was cleared above, so this reserves room for the worst case of one
                // entry per row per combo: 100 rows and 3 combos give 300.
                AssociationManagerListe.AssociationsColonnePosition.Capacity = dataOrigine.Count * AssociationManagerColonne.AssociationsListeEtColonne.Count;
                foreach (var association in AssociationManagerColonne.AssociationsListeEtColonne)
                {
                    // Lists whose Remplit contains "Oui" get their items from the configuration,
                    // so their column is not indexed.
                    if (!association.Item5.Contains("Oui"))
                    {
                        ComboBox comboBox = association.Item1;
                        int colonneIndex = association.Item2;

                        string nomCombo = comboBox.Name;

                        for (int i = 0; i < dataOrigine.Count; i++)
                        {
                            var row = dataOrigine[i];
                            // The range check skips both the -1 index from an unparsable column
                            // and rows too short to reach the column.
                            if (colonneIndex >= 0 && colonneIndex < row.Columns.Length)
                            {
                                var valeur = row.Columns[colonneIndex];
                                // On ignore les cellules vides
                                if (!string.IsNullOrWhiteSpace(valeur))
                                {
                                    // Each entry keeps the trimmed cell value with its row index,
                                    // column and owning combo name, so a value can be traced back
                                    // to its row in dataOrigine.
                                    AssociationManagerListe.LigneAssoc lc = new AssociationManagerListe.LigneAssoc(valeur.Trim(), i, colonneIndex, nomCombo);
                                    AssociationManagerListe.AssociationsColonnePosition.Add(lc);
                                }
                            }
                        }
                    }
                }

                // Names are expected to be "Liste" followed by a number; a name that does not
                // parse throws and ends in the catch below. With data-driven Liste2 and Liste4,
                // Liste2 is the root that is filled first.
                var comboRacine = AssociationManagerColonne.AssociationsListeEtColonne
                    .Where(a => a.Item5.Contains("NaN"))
                    .OrderBy(a => int.Parse(a.Item1.Name.Replace("Liste", "")))
                    .FirstOrDefault();

                // Without a found file path or a data-driven list, the root stays empty and only
                // the panel is shown.
                if (excelService.CheminFichierTrouve != null && comboRacine != null)
                {
                    var comboBox = comboRacine.Item1;
                    // Item6 is the Like setting. It chooses prefix matching ("Oui") or the other
                    // search mode.
                    var rechercheParDebut = comboRacine.Item6;



                    List<string> values;

                    if (rechercheParDebut != null && !string.IsNullOrEmpty(rechercheParDebut) && rechercheParDebut.Contains("Oui"))
                    {
                        // An empty search text is passed so the root receives its initial values
                        // from the whole index rather than a filtered subset.
                        values = RechercheDansLigneAssocStart(comboRacine.Item2, "", AssociationManagerListe.AssociationsColonnePosition);
                    }
                    else
                    {
                        values = RechercheDansLigneAssoc(comboRacine.Item2, "", AssociationManagerListe.AssociationsColonnePosition);
                    }
                    comboBox.ItemsSource = values;
                }

                // The list area is enabled and shown only after a full rebuild has completed
                // without an exception.
                br_Liste_Deroulante.IsEnabled = true;
                br_Liste_Deroulante.Visibility = Visibility.Visible;
            }

        }

        catch (Exception ex)
        {
            // Any exception during the rebuild, including a failed name parse, ends here with the
            // localised open-error message followed by the exception text.
            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", _lang.GetFromPage("Message_Erreur_Ouvrir", "1_1") + " " + ex.Message, "erreur");
        }
    }

    public void chargerComboBoxPretRemplit(ComboBox comboBox, ListeConfig config)
    {

        try
        {
            // Only lists whose Remplit does not contain "NaN" take their items from the
            // configuration; data-driven lists are filled from the spreadsheet instead.
            if (!config.Remplit.Contains("NaN"))
            {
                // A copy is taken so that the Distinct and OrderBy steps never change
                // config.Items.
                var values = new List<string>(config.Items);

                if (config.Doublon.Contains("Oui"))
                    values = values.Distinct().ToList();

                if (config.Trier.Contains("Oui"))
                    values = values.OrderBy(x => x).ToList();

                comboBox.ItemsSource = values;
            }
        }
        catch (Exception ex)
        {
            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_ex") ?? "", $"Erreur de chargement : {ex.Message}", "erreur");
        }
    }




    /// <summary>
    /// The try block wraps the awaits as well, so failures in the variable updates are still caught
    /// and shown.
    /// </summary>
    private async void ComboBoxListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (sender is ComboBox comboBox &&
            comboBox.SelectedItem != null &&
            comboBox.SelectedIndex > -1)
            {
                string? valeurSelectionnee = comboBox.SelectedItem?.ToString()?.Trim();

                if (valeurSelectionnee != null)
                {
                    // The list number comes from the name, such as 3 for "Liste3"; a name that
                    // does not parse gives 0.
                    int.TryParse(comboBox.Name.Replace("Liste", ""), out int numeroComboBoxActuel);

                    // 1. Réinitialisation des suivantes
                    var combosASuivre = AssociationManagerColonne.AssociationsListeEtColonne
                        .Where(a => int.Parse(a.Item1.Name.Replace("Liste", "")) > numeroComboBoxActuel
                                     && a.Item5.Contains("NaN"))
                        .OrderBy(a => int.Parse(a.Item1.Name.Replace("Liste", "")))
                        .ToList();

                    // Values in the higher lists depended on the previous choice, so their items
                    // and text are emptied before the next list is refilled.
                    foreach (var cbSuivante in combosASuivre)
                    {
                        var combo = cbSuivante.Item1;
                        if (combo != null)
                        {
                            combo.ItemsSource = null;
                            combo.Text = string.Empty;
                        }
                    }


                    // 2. Préparation du filtrage
                    var premiereSuivante = combosASuivre.FirstOrDefault();
                    // The current association lets the loop below recognise the combo that raised
                    // the event.
                    var associationActuelle = AssociationManagerColonne.FindAssociationByComboBoxName(comboBox.Name);

                    var filtresActifs = new Dictionary<string, string>();
                    foreach (var association in AssociationManagerColonne.AssociationsListeEtColonne)
                    {
                        var comboCourant = association.Item1;

                        string valeurActuelle = comboCourant.Text?.ToString()?.Trim() ?? string.Empty;


                        int.TryParse(comboCourant.Name.Replace("Liste", ""), out int numeroCombo);

                        // Only lists numbered up to the current one contribute, so the filter
                        // reflects the choices made so far in the cascade.
                        if (numeroCombo <= numeroComboBoxActuel)
                        {
                            if (comboCourant == associationActuelle.Item1)
                            {
                                // For the combo that raised the event, the new selection is used
                                // rather than whatever its Text holds at this moment.
                                valeurActuelle = valeurSelectionnee;
                            }
                            // Prefilled lists are left out because their column is not part of the
                            // cascade.
                            if (comboCourant != null && association.Item5.Contains("NaN"))
                            {
                                // Dictionary.Add throws on a repeated combo name, and that
                                // exception ends in the catch at the end of the method.
                                filtresActifs.Add(comboCourant.Name, valeurActuelle);
                            }
                        }
                    }

                    // 3. Filtrage
                    var ligneTrouvees = FiltrerParListes(filtresActifs);

                    // 4. Mise à jour des suivantes
                    if (premiereSuivante != null)
                    {
                        var comboSuivante = premiereSuivante.Item1;
                        if (comboSuivante != null)
                        {
                            int colonneSuivante = premiereSuivante.Item2;

                            // Matching rows give distinct, non-blank values in the next column.
                            // Text comes first, then numbers in ascending order, then
                            // case-insensitive order. "b", "10", "A" and "2" become "A", "b", "2",
                            // "10". At most 50 values are kept.
                            var lignesValides = ligneTrouvees
                                .Where(i => colonneSuivante < dataOrigine[i].Columns.Length)
                                .Select(i => dataOrigine[i].Columns[colonneSuivante])
                                .Where(v => !string.IsNullOrWhiteSpace(v))
                                .Distinct()
                                .OrderBy(v => double.TryParse(v, out _))
                                .ThenBy(v => double.TryParse(v, out double x) ? x : double.MaxValue)
                                .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
                                .Take(50)
                                .ToList();


                            // Only the immediate next list is refilled; the lists after it stay
                            // empty until a value is chosen in this one.
                            comboSuivante.ItemsSource = lignesValides;
                        }
                    }

                    // 5. Mise à jour des variables
                    if (ligneTrouvees.Any() && ligneTrouvees.Any() && ligneTrouvees != null)
                    {
                        // When several rows match, the first one in dataOrigine order supplies
                        // every variable and the others are ignored.
                        var ligneSelectionnee = ligneTrouvees.Select(i => dataOrigine[i]).FirstOrDefault();
                        if (ligneSelectionnee != null)
                        {

                            foreach (var mapping in AssociationManager.AssociationByCSVColonne)
                            {
                                // ColonneCSV is used directly as a zero-based index into the row.
                                int colonneSource = mapping.ColonneCSV;

                                string valeur = "";
                                if (colonneSource >= 0 && colonneSource < ligneSelectionnee.Columns.Length)
                                {
                                    valeur = ligneSelectionnee.Columns[colonneSource];
                                }
                                else
                                {
                                    // A column outside the row shows the localised error text in
                                    // the variable instead of throwing.
                                    valeur = _lang.GetFromPage("Message_Erreur_Liste", "14");
                                }

                                if (!string.IsNullOrEmpty(valeur))
                                {
                                    mapping.ValeurAfficher = valeur;
                                    // Updates are awaited one at a time, so variables refresh in
                                    // mapping order.
                                    await AssociationManager.getMettreAJourVariable(mapping.Element);

                                }
                                else
                                {
                                    // An empty cell is shown as a single space, and the variable
                                    // is still refreshed so that it does not keep the previous
                                    // row's value.
                                    mapping.ValeurAfficher = " ";
                                    await AssociationManager.getMettreAJourVariable(mapping.Element);
                                }
                            }

                            foreach (var mapping in AssociationManager.AssociationsByDateVariable)
                            {
                                // The stored date is the fallback. A linked date takes priority
                                // over the automatic date, and the automatic date uses today in
                                // dd/MM/yyyy.
                                string choixDate = mapping.ChoixDate;
                                if (mapping.TextDateLien != null)
                                {
                                    var associationDate = AssociationDate.FindAssociation(mapping.TextDateLien);
                                    if (associationDate != null)
                                    {
                                        choixDate = associationDate.DateSave.ToString(associationDate.DateFormat);
                                    }
                                }
                                else if (mapping.DateAutomatique == true)
                                {
                                    choixDate = DateTime.Now.ToString("dd/MM/yyyy");
                                }

                                int? colonneNombre = mapping.Colonne;
                                string comboName = mapping.Liste;

                                // The day count comes from the first source set, in this order: a
                                // fixed NombreJours, the selection of a named list, or a column of
                                // the matching row. It is 0 when none is set or a parse fails.
                                string nombreJoursStr = mapping.NombreJours;
                                int nombreJours = 0;

                                if (!string.IsNullOrEmpty(nombreJoursStr) && !nombreJoursStr.Contains("NaN"))
                                {
                                    int.TryParse(nombreJoursStr, out nombreJours);
                                }
                                else if (!string.IsNullOrEmpty(comboName) && !comboName.Contains("NaN"))
                                {
                                    // int.TryParse accepts the leading space, so "Liste 3" becomes
                                    // 3 and is looked up as "Liste3".
                                    int.TryParse(comboName.Replace("Liste", ""), out int numeroListe);
                                    string comboBoxName = "Liste" + numeroListe.ToString();
                                    ComboBox comboBoxValue = GetComboBoxByName(comboBoxName);

                                    if (comboBoxValue != null)
                                    {
                                        if (comboBoxValue.SelectedItem != null && comboBoxValue.SelectedIndex > -1)
                                        {
                                            int.TryParse(comboBoxValue.SelectedItem.ToString(), out nombreJours);
                                        }
                                    }
                                }
                                else if (colonneNombre != null)
                                {
                                    // Colonne is compared to the row length directly, so it is
                                    // zero-based, unlike the 1-based Colonne of the list
                                    // configuration.
                                    if (colonneNombre >= 0 && colonneNombre < ligneSelectionnee.Columns.Length)
                                    {
                                        int.TryParse(ligneSelectionnee.Columns[colonneNombre.Value], out nombreJours);
                                    }
                                    else
                                    {
                                        nombreJours = 0;
                                    }
                                }

                                // Writing ChoixDate back makes it the fallback for the next
                                // selection when the mapping has neither a link nor the automatic
                                // date.
                                mapping.ChoixDate = choixDate;
                                mapping.NombreFinalDeJours = nombreJours;

                                await AssociationManager.getMettreAJourVariable(mapping.Element);
                            }

                            foreach (var mapping in AssociationManager.AssociationByListeDirecte)
                            {
                                // A configured name such as "Liste 2" is normalised to the control
                                // name "Liste2".
                                string comboName = mapping.ListeDirecte.Replace("Liste ", "Liste");
                                ComboBox comboBoxValue = GetComboBoxByName(comboName);

                                if (comboBoxValue != null)
                                {
                                    // A list with no selection leaves the mapping unchanged, so it
                                    // keeps its previous value.
                                    if (comboBoxValue.SelectedItem != null && comboBoxValue.SelectedIndex > -1)
                                    {
                                        mapping.ValeurAfficher = comboBoxValue.SelectedItem.ToString();
                                        await AssociationManager.getMettreAJourVariable(mapping.Element);
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Message d'erreur générique
            W_MessageBox.AfficherMessageBox(_lang.GetFromPage("Erreur_Generique", "err_inconnue") ?? "", _lang.GetFromPage("Message_Erreur_Main", "6") + "\n\n" + ex.Message, "erreur");
        }
    }

    private void ComboBox_TextChanged(ComboBox comboBox)
    {
        // FindName returns null before the template is applied or when no part has this name, so
        // the null check covers both cases.
        var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
        if (textBox != null)
        {
            bool isTextChangedByKey = true;
            textBox.PreviewKeyDown += (s, e) =>
            {
                isTextChangedByKey = true;
            };
            textBox.GotFocus += (sender, e) =>
            {
            };

            textBox.TextChanged += (s, e) =>
            {
            };
        }
    }

    /// <summary>
    /// Rows are kept when the filter's column, after trimming, equals the chosen value, ignoring
    /// case. Blank filter values and names with no association are skipped.
    /// </summary>
    public IEnumerable<int> FiltrerParListes(Dictionary<string, string> filtresActifs)
    {
        // Each row is paired with its position so the result can be returned as indices into
        // dataOrigine.
        var resultats = dataOrigine.Select((row, index) => new { row, index });


        foreach (var kvp in filtresActifs)
        {
            if (!string.IsNullOrWhiteSpace(kvp.Value))
            {
                var asso = AssociationManagerColonne.FindAssociationByComboBoxName(kvp.Key);
                if (asso != null)
                {
                    int colonne = asso.Item2;
                    var valeurCherchee = kvp.Value.Trim();
                    // colonne and valeurCherchee are declared inside the loop, so each deferred
                    // Where keeps its own values even though the query runs later.
                    resultats = resultats.Where(x => colonne < x.row.Columns.Length && x.row.Columns[colonne].Trim().Equals(valeurCherchee, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        // The query is lazy: it runs against dataOrigine each time the result is enumerated, and
        // the caller enumerates it more than once.
        return resultats.Select(x => x.index); // on retourne juste l’index pour usage élargi
    }
    /// <summary>
    /// Same chaining as FiltrerParListes, but a row is kept when its cell contains the typed text
    /// anywhere, ignoring case.
    /// </summary>
    public IEnumerable<int> FiltrerParListesRecherche(Dictionary<string, string> filtresActifs)
    {
        var resultats = dataOrigine.Select((row, index) => new { row, index });


        foreach (var kvp in filtresActifs)
        {
            if (!string.IsNullOrWhiteSpace(kvp.Value))
            {
                var asso = AssociationManagerColonne.FindAssociationByComboBoxName(kvp.Key);
                if (asso != null)
                {
                    int colonne = asso.Item2;
                    var valeurCherchee = kvp.Value.Trim();
                    // The cell is not trimmed here; surrounding spaces do not matter for a
                    // substring match.
                    resultats = resultats.Where(x => colonne < x.row.Columns.Length && x.row.Columns[colonne].Contains(valeurCherchee, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        return resultats.Select(x => x.index); // on retourne juste l’index pour usage élargi
    }

    /// <summary>
    /// Same chaining again, but the cell must begin with the typed text, ignoring case.
    /// </summary>
    public IEnumerable<int> FiltrerParListesRechercheStart(Dictionary<string, string> filtresActifs)
    {
        var resultats = dataOrigine.Select((row, index) => new { row, index });


        foreach (var kvp in filtresActifs)
        {
            if (!string.IsNullOrWhiteSpace(kvp.Value))
            {
                var asso = AssociationManagerColonne.FindAssociationByComboBoxName(kvp.Key);
                if (asso != null)
                {
                    int colonne = asso.Item2;
                    var valeurCherchee = kvp.Value.Trim();
                    // Only the search text is trimmed, so a cell that starts with spaces does not
                    // match a prefix typed without them.
                    resultats = resultats.Where(x => colonne < x.row.Columns.Length && x.row.Columns[colonne].StartsWith(valeurCherchee, StringComparison.OrdinalIgnoreCase));
                }

            }
        }
        // The indices are returned lazily like the other filters, so they reflect dataOrigine at
        // the time of enumeration.
        return resultats.Select(x => x.index); // on retourne juste l’index pour usage élargi
    }
}
