/*
 * Keeps the list of open documents in memory, in a static dictionary keyed by a GUID string
 * generated for each DocumentState. Each state has an optional final path and a display name. It
 * also has a temporary save path derived from its id, and a dirty flag that raises OnDirtyChanged
 * only when the value actually changes. Opening a path that is already open returns the existing
 * state. Closing deletes the temporary file, drops the entry and clears that document's undo
 * history.
 */
using ElvoLio.Controleur.Indispensable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace ElvoLio.UI.Gestion
{
    public class DocumentState
    {
        private static LanguageManager _lang => LanguageManager.Instance;

        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? CheminDefinitif { get; set; }
        /// <summary>
        /// Recomputed from Id on every read, so assigning a new Id also moves the temporary save
        /// file's location.
        /// </summary>
        public string CheminTemporaire => Path.Combine(Path.GetTempPath(), "ElvoLio_TempSaves", Id + ".tprint");
        
        /// <summary>
        /// Each new instance fetches the localized default name; callers in DocumentManager always
        /// overwrite it.
        /// </summary>
        public string NomAffichage { get; set; } = _lang.GetFromPage("Info_Generique", "nouveau_fichier");

        private bool _isDirty;
        public bool IsDirty
        {
            get => _isDirty;
            set 
            {
                // Assigning the same value twice raises the event only once, so listeners see only
                // real transitions.
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnDirtyChanged?.Invoke(this, value);
                }
            }
        }

        public string MemoryXML { get; set; } = "";
        public string MachineId { get; set; } = "";

        public event EventHandler<bool> OnDirtyChanged;
    }

    public static class DocumentManager
    {
        public static Dictionary<string, DocumentState> DocumentsOuverts { get; set; } = new Dictionary<string, DocumentState>();
        /// <summary>
        /// None of the methods here assign or clear this; callers must keep it in step with
        /// DocumentsOuverts.
        /// </summary>
        public static DocumentState? DocumentActif { get; set; }

        /// <summary>
        /// Runs once before the first use of DocumentManager, so the temp folder exists before any
        /// CheminTemporaire is written.
        /// </summary>
        static DocumentManager()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ElvoLio_TempSaves");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
        }

        public static DocumentState CreerNouveauDocument(string nomAffichage)
        {
            var doc = new DocumentState { NomAffichage = nomAffichage };
            // Add throws on a duplicate key, but every state gets a fresh GUID, so collisions are
            // not expected.
            DocumentsOuverts.Add(doc.Id, doc);
            return doc;
        }

        public static DocumentState OuvrirDocumentExistant(string cheminDefinitif, string nomAffichage)
        {
            // Exact, case-sensitive string comparison: the same file reached through a path that
            // differs only in letter case opens as a second document.
            var doc = System.Linq.Enumerable.FirstOrDefault(DocumentsOuverts.Values, d => d.CheminDefinitif == cheminDefinitif);
            if (doc != null)
            {
                return doc; // Déjà ouvert
            }

            var newDoc = new DocumentState { CheminDefinitif = cheminDefinitif, NomAffichage = nomAffichage };
            DocumentsOuverts.Add(newDoc.Id, newDoc);
            return newDoc;
        }

        public static void FermerDocument(string id)
        {
            if (DocumentsOuverts.TryGetValue(id, out var doc))
            {
                if (File.Exists(doc.CheminTemporaire))
                {
                    // A failed delete is ignored, and the document is still removed from the list.
                    try { File.Delete(doc.CheminTemporaire); } catch { }
                }
                DocumentsOuverts.Remove(id);
                // Undo history is kept per document id and is dropped together with the document;
                // an unknown id does nothing at all.
                ElvoLio.UI.Controles.Controle_Z_Y.Instance.SupprimerHistoriqueDocument(id);
            }
        }
    }
}
