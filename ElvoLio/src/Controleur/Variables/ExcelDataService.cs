/*
 * Reads the configured spreadsheet or CSV into an in-memory table of string rows and exposes its
 * first row as column headers. Synchroniser, run by the constructor and callable again, resolves
 * AppConfig urlEXCEL to a file, either directly or as the first .xlsx, .xls or .csv in that
 * folder, and refills the cache. Failures become localized messages in DernierMessageErreur
 * instead of exceptions, and every reader method works on whatever the last synchronisation left,
 * including an empty cache.
 */
using ExcelDataReader;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvoLio.Controleur.Variables
{
    public class ExcelDataService
    {
        public string DernierMessageErreur { get; private set; } = "";
        public bool PossedeErreur => !string.IsNullOrEmpty(DernierMessageErreur);
        /// <summary>
        /// Keeps its previous value when synchronisation stops before a file is resolved.
        /// </summary>
        public string CheminFichierTrouve { get; private set; } = "";

        private List<string[]> _cacheData = new List<string[]>();

        private static LanguageManager _lang => LanguageManager.Instance;

        private Gestion_Des_Logs logs = new Gestion_Des_Logs();

        public ExcelDataService()
        {
            Synchroniser();
        }

        public bool Synchroniser()
        {
            DernierMessageErreur = "";
            // Clear empties the same list object that ObtenirToutesLesLignes handed out, so a
            // caller holding it sees it emptied before a new list is assigned.
            _cacheData.Clear();

            try
            {
                string cheminSource = AppConfig.Current.Fichier.urlEXCEL;

                if (!string.IsNullOrWhiteSpace(cheminSource) && File.Exists(cheminSource))
                {
                    CheminFichierTrouve = cheminSource;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(cheminSource) || !Directory.Exists(cheminSource))
                    {
                        DernierMessageErreur = _lang.GetFromPage("Erreur_Generique", "err_dossier") + " \n" + cheminSource;
                        return false;
                    }

                    // FirstOrDefault yields null when the folder has no matching file, which the
                    // next check reports.
                    CheminFichierTrouve = Directory.GetFiles(cheminSource, "*.*")
                        .FirstOrDefault(f =>
                            f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
                }

                if (CheminFichierTrouve == null)
                {
                    DernierMessageErreur = _lang.GetFromPage("Erreur_Generique", "err_aucun_fichier") + " : \n" + cheminSource;
                    return false;
                }

                // Unlike CsvVariableProvider, no header line is skipped here: row 0 stays in the
                // cache and serves as the header row for both file kinds.
                if (CheminFichierTrouve.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    _cacheData = LireCsvSimple(CheminFichierTrouve);
                }
                else
                {
                    _cacheData = LireExcel(CheminFichierTrouve);
                }

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                DernierMessageErreur = _lang.GetFromPage("Erreur_Generique", "err_acces_refuser");
            }
            catch (IOException exIo) when (IsFileLocked(exIo))
            {
                // Only IOExceptions that IsFileLocked judges to be sharing or lock violations
                // reach here; other I/O errors fall to the general handler below.
                DernierMessageErreur = _lang.GetFromPage("Erreur_Generique", "err_fichier_ouvert");
            }
            catch (Exception exGeneral)
            {
                DernierMessageErreur = _lang.GetFromPage("Erreur_Generique", "err_inattendue") + " " + exGeneral.Message;
            }
            return false;
        }

        private List<string[]> LireCsvSimple(string path)
        {
            List<string[]> result = new List<string[]>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                while (!reader.EndOfStream)
                {
                    string? line = reader.ReadLine();
                    // Blank CSV lines are dropped while LireExcel keeps empty rows, so row indexes
                    // can differ between the two sources.
                    if (!string.IsNullOrWhiteSpace(line))
                        result.Add(line.Split(AppConfig.Current.Fichier.seprateurCSV));
                }
            }
            return result;
        }

        private List<string[]> LireExcel(string path)
        {
            List<string[]> result = new List<string[]>();
            // Registers code-page encodings, which ExcelDataReader needs to decode older .xls
            // files.
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[i] = reader.GetValue(i)?.ToString() ?? "";
                    }
                    result.Add(row);
                }
            }
            return result;
        }

        private bool IsFileLocked(IOException exception)
        {
            // The low 16 bits of the HRESULT hold the Win32 error code; e.g. 0x80070020 masked
            // with 0xFFFF gives 32.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33; // Common codes for file in use
        }

        public string? ObtenirEnteteFormate()
        {
            // Falls back to the literal text when the localized entry is null.
            if (_cacheData.Count == 0) return _lang.GetFromPage("Info_Generique", "aucune_donnee") ?? "Aucune donnée";

            // E.g. a header row of ["Nom", "Ville"] gives "Col 1: Nom, Col 2: Ville".
            return string.Join(", ", _cacheData[0].Select((val, i) => $"Col {i + 1}: {val}"));
        }

        public List<string> ObtenirListeEntetes()
        {
            if (_cacheData.Count == 0)
                return new List<string> { _lang.GetFromPage("Info_Generique", "aucune_donnee") ?? "Aucune donnée" };

            // Each entry joins the localized column label, the 1-based number and the header text,
            // with blank headers replaced by the localized word for empty; an empty cache returns
            // one placeholder entry instead.
            return _cacheData[0]
                .Select((val, i) => $"{_lang.GetFromPage("Modification", "Colonne_CSV_Variable")} {i + 1} - {(string.IsNullOrWhiteSpace(val) ? _lang.GetFromPage("Info_Generique", "vide") : val)}")
                .ToList();
        }

        public List<string[]> ObtenirToutesLesLignes()
        {
            // Returns the cached list itself, not a copy, so changes made by the caller alter the
            // cache until the next Synchroniser.
            return _cacheData;
        }
    }
}
