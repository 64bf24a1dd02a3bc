/*
 * Loads the rows of one spreadsheet or CSV file into memory when constructed and serves cell
 * values by row and column. The source comes from AppConfig urlEXCEL, which may name a file or a
 * folder; for a folder the first .xlsx, .xls or .csv file in the listing is used. FichierCharge
 * records whether at least one data row was read, and ObtenirValeurLigne wraps the row index so
 * that ever-growing print indexes cycle through the rows.
 */
using ExcelDataReader;
using ElvoLio.Settings;
using System.Data;
using System.IO;
using System.Text;

namespace ElvoLio.Controleur.Variables;

public class CsvVariableProvider
{
    public bool FichierCharge { get; private set; }
    /// <summary>
    /// Filled once by the constructor; blank rows are left out, so row indexes count only rows with
    /// content.
    /// </summary>
    private readonly List<string[]> _lignesData = new List<string[]>();
        

    public CsvVariableProvider(bool ignorerEnTete = true)
    {
        FichierCharge = ChargerPremierFichier(AppConfig.Current.Fichier.urlEXCEL, ignorerEnTete);
            
    }

    private bool ChargerPremierFichier(string dossier, bool ignorerEnTete)
    {
        // As in ExcelDataService, urlEXCEL may name a file or a folder.
        if (string.IsNullOrWhiteSpace(dossier) || (!Directory.Exists(dossier) && !File.Exists(dossier)))
            return false;


        // A direct file path is used whatever its extension, and anything not ending in .csv goes
        // to the Excel reader.
        string? premierFichier = File.Exists(dossier) ? dossier : Directory.GetFiles(dossier, "*.*")
            .FirstOrDefault(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));

        if (premierFichier == null)
            return false;

        try
        {
            if (premierFichier.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                return LireCsv(premierFichier, ignorerEnTete);
            }
            else
            {
                return LireExcel(premierFichier, ignorerEnTete);
            }
        }
        catch { return false; }
    }
    private bool LireCsv(string fichier, bool ignorerEnTete)
    {
        using (var stream = new FileStream(fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
        {
            bool premiereLigne = true;
            while (!reader.EndOfStream)
            {
                string? ligne = reader.ReadLine();
                // The first physical line is dropped as the header even when it is blank.
                if (premiereLigne && ignorerEnTete) { premiereLigne = false; continue; }
                // Fields are split on the configured separator with no quote handling, so a
                // separator inside quotes still splits the field.
                if (!string.IsNullOrWhiteSpace(ligne))
                    _lignesData.Add(ligne.Split(ElvoLio.Settings.AppConfig.Current.Fichier.seprateurCSV)); // Variable Séparateurs
                premiereLigne = false;
            }
        }
        return _lignesData.Count > 0;
    }

    private bool LireExcel(string fichier, bool ignorerEnTete)
    {
        // Registers code-page encodings, which ExcelDataReader needs to decode older .xls files.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        using (var stream = File.Open(fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
        {
            bool premiereLigneTraitee = true;
            // Read walks the first sheet only, since NextResult is never called.
            while (reader.Read())
            {
                if (premiereLigneTraitee && ignorerEnTete)
                {
                    premiereLigneTraitee = false;
                    continue;
                }

                string[] ligne = new string[reader.FieldCount];
                bool ligneVide = true;
                for (int col = 0; col < reader.FieldCount; col++)
                {
                    string valeur = reader.GetValue(col)?.ToString() ?? "";
                    ligne[col] = valeur;
                    if (!string.IsNullOrWhiteSpace(valeur)) ligneVide = false;
                }

                if (!ligneVide)
                    _lignesData.Add(ligne);

                premiereLigneTraitee = false;
            }
        }
        return _lignesData.Count > 0;
    }
        public string ObtenirValeurLigne(int indexImpression, int indexColonne)
        {
            if (!FichierCharge || _lignesData.Count == 0) return "ERR_DATA";
            // E.g. with 5 rows, indexImpression 7 gives row 2. A column outside the row yields "",
            // while having no data yields "ERR_DATA".
            int indexLigne = indexImpression % _lignesData.Count;
            string[] ligne = _lignesData[indexLigne];
            if (indexColonne < 0 || indexColonne >= ligne.Length) return "";
            return ligne[indexColonne];
        }
    }
