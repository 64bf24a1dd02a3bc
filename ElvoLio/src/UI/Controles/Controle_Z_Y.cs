/*
 * Keeps a separate undo and redo history for each document id and routes recorded changes through
 * it, such as the removal of cut elements queued during a paste. Callers give ExecuteAction a redo
 * and an undo delegate; the redo runs at once, and the pair goes either onto the active document's
 * undo stack or into an open transaction, which CommitTransaction later folds into one entry. Undo
 * and Redo move entries between the two stacks and set IsWorking while a stored delegate runs, so
 * changes made inside a callback are not recorded again. The active document's IsDirty flag is
 * updated from these stacks, and OnHistoryChanged lets listeners refresh.
 */
using ElvoLio.UI.Gestion;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ElvoLio.UI.Controles
{
    internal class Controle_Z_Y
    {
        public static Controle_Z_Y Instance { get; } = new Controle_Z_Y();
        /// <summary>
        /// Raised after stacks are pushed, popped or cleared and after the active document changes;
        /// SupprimerHistoriqueDocument does not raise it.
        /// </summary>
        public event Action OnHistoryChanged;

        /// <summary>
        /// Key into _historiques; until ChangerDocumentActif is called, every recorded action goes
        /// into the history stored under "DEFAULT".
        /// </summary>
        public string DocumentActifId { get; private set; } = "DEFAULT";
        private Dictionary<string, DocumentHistory> _historiques = new Dictionary<string, DocumentHistory>();

        /// <summary>
        /// When true, ExecuteAction still applies the change but records nothing, while Undo, Redo
        /// and BeginTransaction return without doing anything.
        /// </summary>
        public bool Suspendre { get; set; }

        private DocumentHistory CurrentHistory
        {
            // An empty history is created the first time an id is read, so switching to a new id,
            // or reading after the active id was removed, yields empty stacks instead of a missing
            // key.
            get
            {
                //On crée l'historique si le document viens à exister.
                if (!_historiques.ContainsKey(DocumentActifId))
                    _historiques[DocumentActifId] = new DocumentHistory();
                return _historiques[DocumentActifId];
            }
        }
        /// <summary>
        /// Both views resolve through CurrentHistory on each read, so they always return the stacks
        /// of whichever document is active at that moment.
        /// </summary>
        public Stack<UndoAction> undoStack => CurrentHistory.UndoStack;
        public Stack<UndoAction> redoStack => CurrentHistory.RedoStack;

        public void ChangerDocumentActif(string documentId)
        {
            // Only the id changes here; the history for a new id is created by the next
            // CurrentHistory read.
            DocumentActifId = documentId;
            OnHistoryChanged?.Invoke();
        }

        public void SupprimerHistoriqueDocument(string documentId)
        {
            _historiques.Remove(documentId);
        }
        public class DocumentHistory
        {
            public Stack<UndoAction> UndoStack { get; } = new Stack<UndoAction>();
            public Stack<UndoAction> RedoStack { get; } = new Stack<UndoAction>();
            /// <summary>
            /// Non-null only between BeginTransaction and CommitTransaction, or until Undo discards
            /// it; while it is set, ExecuteAction collects actions here instead of pushing them.
            /// </summary>
            public List<UndoAction> TransactionCourante { get; set; } = null;
            public bool IsWorking { get; set; } = false; // Le verrou individuel
        }
        public class UndoAction
        {
            public string SourceAppel { get; set; } = "Inconnu";
            public Action Undo { get; set; } = () => { };
            public Action Redo { get; set; } = () => { };
        }

        // ==========================================
        // TRANSACTIONS (Actions groupées)
        // ==========================================
        public void BeginTransaction()
        {
            var doc = CurrentHistory; // On récupère l'historique du doc actif
            // A transaction requested during an undo or redo callback, or while suspended, is
            // never opened, so the matching commit finds null and returns.
            if (doc.IsWorking || Suspendre) return;
            doc.TransactionCourante = new List<UndoAction>();
        }

        public void CommitTransaction([CallerMemberName] string nomAppelant = "")
        {
            var doc = CurrentHistory; // On récupère l'historique du doc actif
            if (doc.TransactionCourante == null) return;

            // The list is copied and the field cleared before the checks below, so a commit that
            // records nothing still closes the transaction.
            var actionsGroupees = new List<UndoAction>(doc.TransactionCourante);
            doc.TransactionCourante = null;

            if (doc.IsWorking || Suspendre || actionsGroupees.Count == 0) return;

            // Fonction d'annulation groupée
            Action groupedUndo = () =>
            {
                // The reverse order undoes the last grouped change first: for actions A, B, C the
                // undo runs C, B, A, while the redo below runs A, B, C.
                for (int i = actionsGroupees.Count - 1; i >= 0; i--)
                    actionsGroupees[i].Undo();
            };

            // Fonction de rétablissement groupé
            Action groupedRedo = () =>
            {
                foreach (var act in actionsGroupees)
                    act.Redo();
            };

            var transaction = new UndoAction { SourceAppel = nomAppelant, Undo = groupedUndo, Redo = groupedRedo };
            // A new entry makes anything undone earlier unreachable, so the redo stack is emptied.
            doc.RedoStack.Clear();
            doc.UndoStack.Push(transaction);
            if (DocumentManager.DocumentActif != null) DocumentManager.DocumentActif.IsDirty = true;
            OnHistoryChanged?.Invoke();
        }

        // ==========================================
        // 5. ENREGISTREMENT D'ACTION UNIQUE
        // ==========================================
        public void ExecuteAction(Action redoAction, Action undoAction, [CallerMemberName] string nomAppelant = "")
        {
            var doc = CurrentHistory;
            // Inside an undo or redo callback the change is neither recorded nor run, because the
            // stored delegate already does that work; under Suspendre it runs without being
            // recorded.
            if (doc.IsWorking || Suspendre)
            {
                if (Suspendre) redoAction();
                return;
            }

            var action = new UndoAction { SourceAppel = nomAppelant, Undo = undoAction, Redo = redoAction };

            // Si on est dans une transaction (Copier/Coller), on stocke temporairement
            if (doc.TransactionCourante != null)
            {
                doc.TransactionCourante.Add(action);
                // The change is applied at once but becomes undoable only when CommitTransaction
                // groups it; it stays applied yet leaves no history if the transaction is
                // discarded.
                redoAction();
                return;
            }

            doc.RedoStack.Clear();
            doc.UndoStack.Push(action);
            redoAction();

            if (DocumentManager.DocumentActif != null) DocumentManager.DocumentActif.IsDirty = true;
            OnHistoryChanged?.Invoke();
        }

        // ==========================================
        // 2. ANNULER (CTRL + Z)
        // ==========================================
        public void Undo()
        {
            if (Suspendre) return;

            var doc = CurrentHistory;
            if (doc.IsWorking) return;

            // 1. PROTECTION : On jette la transaction en cours si elle traîne
            doc.TransactionCourante = null;

            if (doc.UndoStack.Count > 0)
            {
                // The entry moves to the redo stack before its undo runs, so it is already there
                // if the callback throws, and the finally block clears IsWorking in either case.
                UndoAction action = doc.UndoStack.Pop();
                doc.RedoStack.Push(action);

                doc.IsWorking = true;
                try
                {
                    action.Undo();
                }
                finally
                {
                    doc.IsWorking = false;
                }

                // DERNIÈRE PROTECTION : 
                // Si l'historique revient à son état "0" (empty), on nettoie la sélection
                // pour empêcher les bugs LastCanvasClick si l'utilisateur continue d'annuler.
                if (doc.UndoStack.Count == 0)
                {
                    if (Application.Current.MainWindow is W_Principal mainWin)
                    {
                        // Changes recorded by the cleanup are collected in this transaction, which
                        // is then dropped without a commit, so they take effect but add no undo
                        // entry.
                        BeginTransaction(); // On ouvre
                        mainWin.NettoyerSelectionPourCollage(); // On change les références MAIS on sauvegarde dans la transaction
                        doc.TransactionCourante = null; // On ferme la transaction
                    }
                }//Le document n'est modifié que s'il reste des actions à annuler.
                if (DocumentManager.DocumentActif != null)
                    DocumentManager.DocumentActif.IsDirty = doc.UndoStack.Count > 0;
                OnHistoryChanged?.Invoke();
            }
        }
        public void ViderHistorique()
        {
            var doc = CurrentHistory;
            // Only the active document's history is cleared; other documents keep theirs, and
            // IsDirty is left as it was.
            doc.UndoStack.Clear();
            doc.RedoStack.Clear();
            doc.TransactionCourante = null;
            OnHistoryChanged?.Invoke();
        }

        // ==========================================
        // 3. RÉTABLIR (CTRL + Y)
        // ==========================================
        public void Redo()
        {
            if (Suspendre) return;

            var doc = CurrentHistory;
            if (doc.IsWorking) return;

            if (doc.RedoStack.Count > 0)
            {
                UndoAction action = doc.RedoStack.Pop();
                doc.UndoStack.Push(action);

                doc.IsWorking = true;
                try
                {
                    action.Redo();
                }
                finally
                {
                    doc.IsWorking = false;
                }
                if (DocumentManager.DocumentActif != null) DocumentManager.DocumentActif.IsDirty = true;
                OnHistoryChanged?.Invoke();
            }
        }

        // ==========================================
        // REFLECTION POUR RÉGLETTES / PANNEAU DE PROPRIÉTÉS
        // ==========================================
        public void SetProperty<TObj, TProp>(TObj obj, Expression<Func<TObj, TProp>> propertyExpression, TProp newValue)
        {
            try
            {
                // Only a direct member access such as x => x.Prop is handled; any other expression
                // shape, or a field instead of a property, returns without applying the value.
                if (!(propertyExpression.Body is MemberExpression memberExpr)) return;

                MemberInfo member = memberExpr.Member;

                if (!(member is PropertyInfo prop)) return;

                object valObj = prop.GetValue(obj);
                // A null current value is recorded as the default value, so undo restores it.
                TProp oldValue = valObj == null ? default(TProp) : (TProp)valObj;

                // Cloning keeps the saved value separate from later changes to the same instance,
                // so undo restores the state as it was when the call was made.
                if (oldValue is ICloneable cloneable)
                {
                    oldValue = (TProp)cloneable.Clone();
                }

                // The new value is applied through ExecuteAction's redo call; any exception from
                // the reflection calls, the cast or the setter ends in the empty catch below.
                ExecuteAction(
                    redoAction: () => prop.SetValue(obj, newValue),
                    undoAction: () => prop.SetValue(obj, oldValue),
                    nomAppelant: "SetProperty"
                );
            }
            catch { }
        }
    }
}
