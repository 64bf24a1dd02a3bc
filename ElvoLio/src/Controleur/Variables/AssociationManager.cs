/*
 * Keeps, in static lists shared by the whole application, the variable bindings of on-screen
 * controls: one list per variable type, plus MultiVariable slots that order an element's parts by
 * Emplacement and point by id to the per-type entry. updateMultiVariable and the per-type lists
 * are filled together. getMettreAJourVariable rebuilds on-screen text slot by slot, refreshing
 * link parents first and dependents after, while ObtenirValeurCalculeePourIndex builds printed
 * text for one print index without changing stored values. Snapshot, restore, copy and removal
 * methods keep both sides in step, and getClearLesClass empties everything.
 */
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using ElvoLio.UI.Controles;
using ElvoLio.UI.Controles.Elements;
using ElvoLio.UI.Controles.Main;
using ElvoLio.UI.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ElvoLio.Controleur.Variables
{
    /// <summary>
    /// Lookups here compare FrameworkElement references with ==, so an entry belongs to one exact
    /// control instance. Only GetNextEmplacementForElement compares by Name instead. Every list is
    /// a plain static List, so every caller sees and changes the same contents.
    /// </summary>
    public static class AssociationManager
    {
        /// <summary>
        /// Read on each access, so the current LanguageManager.Instance is always used. It supplies
        /// the localized CSV column label, the scan waiting text and the weekend message box text.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;
        /// <summary>
        /// Empties every global association list, including other managers' lists, so that no
        /// binding from a previous design remains.
        /// </summary>
        public static void getClearLesClass()
        {
            AssociationBloquage.AssociationsBloquageElem.Clear();
            AssociationLimiteTexte.AssociationsLimite.Clear();
            AssociationDate.AssociationsByDate.Clear();
            // The per-type variable lists of this class are emptied here together with
            // MultiVariables.
            AssociationByCSVColonne.Clear();
            AssociationsByDateVariable.Clear();
            AssociationByListeDirecte.Clear();
            AssociationsBySerie.Clear();
            AssociationsByScan.Clear();
            AssociationByFixe.Clear();
            AssociationsByEthernet.Clear();
            AssociationElements.Clear();
            AssociationManagerCode.AssociationsCode.Clear();
            AssociationManagerRfid.AssociationsRfid.Clear();
            AssociationsByNumero.Clear();
            AssociationsByRS232.Clear();
            // MultiVariables is cleared together with the per-type lists. A slot left without its
            // per-type association would add nothing to rebuilt text, because each switch case
            // appends only when its lookup finds an entry.
            MultiVariables.Clear();
            // Both saved-value lists are emptied as well, so values recorded by
            // mettreAJourDernierValeur before the clear are lost.
            saveDerniereValeurDuneVariable.Clear();
            ElementTexteEnregistre.TousLesElements.Clear();
            saveDerniereValeurDunElement.Clear();
            AssociationGroupage.AssociationsGroupes.Clear();
            AssociationCoupe.AssociationsCoupe.Clear();
            ouvertureTampons.Clear();
            AssociationGroupage.AncragesDeGroupes.Clear();
        }
        /// <summary>
        /// Grid-level bindings such as blocking, text limit and cut are keyed by the parent grid,
        /// while dates, codes and RFID are keyed by the control. The last step removes every
        /// variable of each type, and the MultiVariable entries are not touched here.
        /// </summary>
        public static void getClearLesVariableUnElement(FrameworkElement el, Grid grid)
        {
            // The blocking and text-limit lookups take the grid, not the control, so the caller
            // must pass the element's parent grid for these entries to be found.
            var associationBloquage = AssociationBloquage.FindAssociationByBloquage(grid);
            if (associationBloquage != null)
            {
                AssociationBloquage.AssociationsBloquageElem.Remove(associationBloquage);
            }

            var associationlimite = AssociationLimiteTexte.FindAssociation(grid);
            if (associationlimite != null)
            {
                AssociationLimiteTexte.AssociationsLimite.Remove(associationlimite);
            }

            // Only the first cut entry whose GridParent is this grid is removed, because
            // List.Remove deletes a single occurrence.
            var associationCoupe = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == grid);
            if (associationCoupe != null)
            {
                AssociationCoupe.AssociationsCoupe.Remove(associationCoupe);
            }

            // The date-text association is looked up only for TextBox controls. Other element
            // kinds skip this step.
            if (el is TextBox tb)
            {
                var associationDate = AssociationDate.FindAssociation(el);
                if (associationDate != null)
                {
                    AssociationDate.AssociationsByDate.Remove(associationDate);
                }
            }

            // Codes and RFID tags are both Images, told apart only by the name prefix.
            if (el is Image image && el.Name.StartsWith("Code"))
            {
                var associationCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(image);
                if (associationCode != null)
                {
                    AssociationManagerCode.AssociationsCode.Remove(associationCode);
                }
            }

            // This check runs independently of the code check above. An Image whose name matches
            // neither prefix leaves both the code list and the RFID list untouched.
            if (el is Image img && el.Name.StartsWith("Rfid"))
            {
                var associationRfid = AssociationManagerRfid.FindAssociationByRfid(img);
                if (associationRfid != null)
                {
                    AssociationManagerRfid.AssociationsRfid.Remove(associationRfid);
                }
            }

            // getRemoveLesVariable leaves MultiVariables as they are. A caller that wants the
            // element fully unbound also needs RemoveAllMultiVariablesByName, as
            // RestaurerSnapshotVariables does.
            AssociationManager.getRemoveLesVariable(el);
        }
        /// <summary>
        /// Removes only the association of each type whose id equals id, so an element's other
        /// variables stay in place.
        /// </summary>
        public static void getRemoveLesVariableWithId(FrameworkElement Element, int id)
        {
            // All ten lookups run before any removal. Each returns the first entry that matches
            // both this element reference and this id, so if a list held two such entries, one
            // would remain.
            var associationCSV = FindAssociationByElementCSV(Element, id);
            var associationDate = FindAssociationByElementNameDateVariable(Element, id);
            var associationDirecte = FindAssociationByElementNameDirecte(Element, id);
            var associationSerie = FindAssociationByElementNameSerie(Element, id);
            var associationScan = FindAssociationByElementNameScan(Element, id);
            var associationNumero = FindAssociationByElementNameNumero(Element, id);
            var associationRS232 = FindAssociationByElementNameRS232(Element, id);
            var associationFixe = FindAssociationByElementNameFixe(Element, id);
            var associationElement = FindAssociationByElementNameLien(Element, id);
            var associationEthernet = FindAssociationByElementNameEthernet(Element, id);

            // MultiVariables and the saved last values are not changed here. A MultiVariable slot
            // whose id no longer has an association adds nothing when getMettreAJourVariable
            // rebuilds the text.
            if (associationScan != null)
            {
                AssociationsByScan.Remove(associationScan);
            }

            if (associationSerie != null)
            {
                AssociationsBySerie.Remove(associationSerie);
            }

            if (associationDate != null)
            {
                AssociationsByDateVariable.Remove(associationDate);
            }

            if (associationDirecte != null)
            {
                AssociationByListeDirecte.Remove(associationDirecte);
            }

            if (associationNumero != null)
            {
                AssociationsByNumero.Remove(associationNumero);
            }

            if (associationCSV != null)
            {
                AssociationByCSVColonne.Remove(associationCSV);
            }

            if (associationRS232 != null)
            {
                AssociationsByRS232.Remove(associationRS232);
            }

            if (associationFixe != null)
            {
                AssociationByFixe.Remove(associationFixe);
            }

            if (associationElement != null)
            {
                // For links, the element is matched as the dependent side (ElementEsclave). Links
                // in which it is the ElementParent stay in place.
                AssociationElements.Remove(associationElement);
            }

            if (associationEthernet != null)
            {
                AssociationsByEthernet.Remove(associationEthernet);
            }
        }
        /// <summary>
        /// Removes every association of each type for this element, so an element holding two
        /// variables of one type (two CSV columns, for example) keeps none of them.
        /// </summary>
        public static void getRemoveLesVariable(FrameworkElement Element)
        {
            // The single-argument lookups serve only as existence tests. The removals below use
            // RemoveAll with the same reference comparison, so every entry for this element goes,
            // not just the first one found.
            var associationCSV = FindAssociationByElementCSV(Element);
            var associationDate = FindAssociationByElementNameDateVariable(Element);
            var associationDirecte = FindAssociationByElementNameDirecte(Element);
            var associationSerie = FindAssociationByElementNameSerie(Element);
            var associationScan = FindAssociationByElementNameScan(Element);
            var associationNumero = FindAssociationByElementNameNumero(Element);
            var associationRS232 = FindAssociationByElementNameRS232(Element);
            var associationFixe = FindAssociationByElementNameFixe(Element);
            var associationElement = FindAssociationByElementNameLien(Element);
            var associationEthernet = FindAssociationByElementNameEthernet(Element);

            if (associationScan != null)
            {
                AssociationsByScan.RemoveAll(a => a.Element == Element);
            }

            if (associationSerie != null)
            {
                AssociationsBySerie.RemoveAll(a => a.Element == Element);
            }

            if (associationDate != null)
            {
                AssociationsByDateVariable.RemoveAll(a => a.Element == Element);
            }

            if (associationDirecte != null)
            {
                AssociationByListeDirecte.RemoveAll(a => a.Element == Element);
            }

            if (associationNumero != null)
            {
                AssociationsByNumero.RemoveAll(a => a.Element == Element);
            }

            if (associationCSV != null)
            {
                AssociationByCSVColonne.RemoveAll(a => a.Element == Element);
            }

            if (associationRS232 != null)
            {
                AssociationsByRS232.RemoveAll(a => a.Element == Element);
            }

            if (associationFixe != null)
            {
                AssociationByFixe.RemoveAll(a => a.Element == Element);
            }

            if (associationElement != null)
            {
                // Only links whose dependent side is this element are removed. Entries naming it
                // as ElementParent stay in the list.
                AssociationElements.RemoveAll(a => a.ElementEsclave == Element);
            }

            if (associationEthernet != null)
            {
                AssociationsByEthernet.RemoveAll(a => a.Element == Element);
            }
        }

        /// <summary>
        /// The private setters mean callers can change the contents but cannot replace a list.
        /// References to these lists held elsewhere therefore stay in step with this class.
        /// </summary>
        public static List<AssociationScan> AssociationsByScan { get; private set; }
        public static List<AssociationsDateVariable> AssociationsByDateVariable { get; private set; }
        public static List<AssociationsSerie> AssociationsBySerie { get; private set; }
        public static List<AssociationCSVColonne> AssociationByCSVColonne { get; private set; }
        public static List<AssociationListeDirecte> AssociationByListeDirecte { get; private set; }
        public static List<AssociationNumero> AssociationsByNumero { get; private set; }
        public static List<AssociationRS232> AssociationsByRS232 { get; private set; }
        /// <summary>
        /// This list is created by its initializer rather than in the static constructor. Both run
        /// before the class is first used, so it is not null either.
        /// </summary>
        public static List<AssociationEthernet> AssociationsByEthernet { get; private set; } = new();
        public static List<AssociationFixe> AssociationByFixe { get; private set; }
        /// <summary>
        /// One slot per variable part of an element, carrying a type name and an Emplacement. The
        /// type name selects the per-type list in the refresh and print switches, so it must match
        /// their case labels exactly, accents included, as in "Série" and "Numéro".
        /// </summary>
        public static List<MultiVariable> MultiVariables { get; private set; }
        public static List<AssociationElement> AssociationElements { get; private set; }
        /// <summary>
        /// Holds the last value per element and variable id. mettreAJourDernierValeur replaces any
        /// entry for the same pair, and the copy path stores type labels such as "CSV" or the fixed
        /// text itself here.
        /// </summary>
        public static List<sauvegarderDerniereValeur> saveDerniereValeurDuneVariable { get; private set; }
        /// <summary>
        /// Holds values for an element as a whole. GetLaDerniereValeurDunElement returns the first
        /// entry for an element.
        /// </summary>
        public static List<saveDerniereValeurElement> saveDerniereValeurDunElement { get; private set; }
        /// <summary>
        /// Entries hold their parent as a name string rather than a control reference. They are
        /// emptied by getClearLesClass.
        /// </summary>
        public static List<ouvertureTampon> ouvertureTampons { get; private set; }

        /// <summary>
        /// Runs once, before any member of the class is first used. After it, every list property
        /// here is non-null, which is why the methods dereference the lists without checks.
        /// </summary>
        static AssociationManager()
        {
            AssociationsByDateVariable = new List<AssociationsDateVariable>();
            AssociationByCSVColonne = new List<AssociationCSVColonne>();
            AssociationByListeDirecte = new List<AssociationListeDirecte>();
            AssociationsByScan = new List<AssociationScan>();
            AssociationsBySerie = new List<AssociationsSerie>();
            AssociationsByNumero = new List<AssociationNumero>();
            AssociationByFixe = new List<AssociationFixe>();
            AssociationsByRS232 = new List<AssociationRS232>();
            MultiVariables = new List<MultiVariable>();
            AssociationElements = new List<AssociationElement>();
            saveDerniereValeurDuneVariable = new List<sauvegarderDerniereValeur>();
            saveDerniereValeurDunElement = new List<saveDerniereValeurElement>();
            ouvertureTampons = new List<ouvertureTampon>();
        }

        /// <summary>
        /// Pairs an element reference and a variable id with a string value.
        /// mettreAJourDernierValeur keeps one entry per pair.
        /// </summary>
        public class sauvegarderDerniereValeur
        {
            public FrameworkElement Element { get; set; }
            public int IdVariable { get; set; }
            public string DerniereValeur { get; set; }

            public sauvegarderDerniereValeur(FrameworkElement element, int id, string derniereValeur)
            {
                Element = element;
                IdVariable = id;
                DerniereValeur = derniereValeur;
            }
        }

        /// <summary>
        /// Like sauvegarderDerniereValeur but without an id, so the value belongs to the element as
        /// a whole rather than to one of its variables.
        /// </summary>
        public class saveDerniereValeurElement
        {
            public FrameworkElement Element { get; set; }
            public string DerniereValeur { get; set; }

            public saveDerniereValeurElement(FrameworkElement element, string derniereValeur)
            {
                Element = element;
                DerniereValeur = derniereValeur;
            }
        }
        /// <summary>
        /// Returns one more than the highest Emplacement used by an element with the same Name.
        /// Names are compared instead of references, so controls sharing a name share one
        /// numbering. Example: existing emplacements 1 and 3 give 4.
        /// </summary>
        public static int GetNextEmplacementForElement(FrameworkElement element, List<AssociationManager.MultiVariable> multiVariables)
        {
            // A null or unnamed element starts at 1 even if unnamed controls already have slots,
            // because matching by name cannot tell those controls apart.
            if (element == null || string.IsNullOrEmpty(element.Name))
                return 1; // Aucun élément ou pas de nom, commencer à 1

            // Récupérer la plus grande valeur d'emplacement pour cet élément
            var existing = multiVariables
                .Where(mv => mv.Element?.Name == element.Name)
                .OrderByDescending(mv => mv.Emplacement) // Trie pour prendre la plus haute valeur
                .FirstOrDefault();

            if (existing == null) return 1; // Si aucun emplacement trouvé, commencer à 1

            return existing.Emplacement + 1; // Incrémenter l'emplacement
        }
        /// <summary>
        /// IdVariable links the slot to the per-type association, through idMultiVariable or, for
        /// links, AssociationElement.IdVariable. Emplacement sets the slot's place in the text.
        /// updateMultiVariable sets both to the same number.
        /// </summary>
        public class MultiVariable
        {
            public FrameworkElement Element { get; set; }
            public int IdVariable { get; set; }
            public string TypeVariable { get; set; }
            public int Emplacement { get; set; }
            public MultiVariable(FrameworkElement element, int id, string typeVariable, int emplacement)
            {
                Element = element;
                IdVariable = id;
                TypeVariable = typeVariable;
                Emplacement = emplacement;
            }
        }

        /// <summary>
        /// A link: the text of ElementEsclave includes the current text of ElementParent.
        /// getMettreAJourVariable refreshes the parent before appending its text, and
        /// getMettreAJourLien works the other way, refreshing every dependent of a parent.
        /// </summary>
        public class AssociationElement
        {
            public FrameworkElement ElementEsclave { get; set; }
            public int IdVariable { get; set; }
            public FrameworkElement ElementParent { get; set; }
            public AssociationElement(FrameworkElement elementEsclave, int id, FrameworkElement elementParents)
            {
                ElementEsclave = elementEsclave;
                IdVariable = id;
                ElementParent = elementParents;
            }
        }

        /// <summary>
        /// Same shape as AssociationElement, except that the parent is kept as a name string, so it
        /// does not hold a reference to the parent control.
        /// </summary>
        public class ouvertureTampon
        {
            public FrameworkElement ElementEsclave { get; set; }
            public int IdVariable { get; set; }
            public string ElementParentName { get; set; }
            public ouvertureTampon(FrameworkElement elementEsclave, int id, string elementParents)
            {
                ElementEsclave = elementEsclave;
                IdVariable = id;
                ElementParentName = elementParents;
            }
        }

        /// <summary>
        /// Holds serial port settings plus the value to display. Refresh and print append only
        /// ValeurAfficher, while the port settings are carried over when an element is copied.
        /// </summary>
        public class AssociationRS232
        {
            public FrameworkElement Element { get; set; }
            public string PortCOM { get; set; }
            public int VitesseSerial { get; set; }
            public string ValeurFlux { get; set; }
            public string ValeurParity { get; set; }
            public string ValeurStopBit { get; set; }
            public string ValeurDataBit { get; set; }
            public string ValeurAfficher { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationRS232(FrameworkElement element, string portCOM, int vitesseSerial, string valeurFlux, string valeurParity, string valeurStopBit, string valeurDataBit, string valeurAfficher, int id)
            {
                Element = element;
                PortCOM = portCOM;
                VitesseSerial = vitesseSerial;
                ValeurFlux = valeurFlux;
                ValeurParity = valeurParity;
                ValeurStopBit = valeurStopBit;
                ValeurDataBit = valeurDataBit;
                ValeurAfficher = valeurAfficher;
                this.idMultiVariable = id;
                this.idMultiVariable = idMultiVariable;
            }
        }

        /// <summary>
        /// Holds a network source: the address and port are kept, and ValeurAfficher is the text
        /// appended on both refresh and print.
        /// </summary>
        public class AssociationEthernet
        {
            public FrameworkElement Element { get; set; }
            public string AdresseIP { get; set; }
            public int Port { get; set; }
            public string ValeurAfficher { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationEthernet(FrameworkElement element, string adresseIP, int port, string valeurAfficher, int id)
            {
                Element = element;
                AdresseIP = adresseIP;
                Port = port;
                ValeurAfficher = valeurAfficher;
                this.idMultiVariable = id;
            }
        }

        /// <summary>
        /// Holds constant text, appended unchanged both on screen and in print.
        /// </summary>
        public class AssociationFixe
        {
            public FrameworkElement Element { get; set; }
            public string Text { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationFixe(FrameworkElement element, string text, int id)
            {
                Element = element;
                Text = text;
                this.idMultiVariable = id;
            }
        }

        /// <summary>
        /// Counter settings. On screen, ValeurActuelle is capped by a positive Limite and padded to
        /// NombreDeZero digits. In print it advances by Increment once every Repetition labels. A
        /// reset sets ValeurActuelle back to Depart and RepetitionEnCours to 1.
        /// </summary>
        public class AssociationNumero
        {
            public FrameworkElement Element { get; set; }
            public int Depart { get; set; }
            public int ValeurActuelle { get; set; }
            public int Limite { get; set; }
            public int Increment { get; set; }
            public int Repetition { get; set; }
            public int NombreDeZero { get; set; }
            public int RepetitionEnCours { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationNumero(FrameworkElement element, int depart, int valeurActuelle, int limite, int increment, int repetition, int nombreDeZero, int repetitionEnCours, int id)
            {
                Element = element;
                Depart = depart;
                ValeurActuelle = valeurActuelle;
                Limite = limite;
                Increment = increment;
                Repetition = repetition;
                NombreDeZero = nombreDeZero;
                RepetitionEnCours = repetitionEnCours;
                this.idMultiVariable = id;
            }
        }

        /// <summary>
        /// ColonneCSV selects the column and ValeurAfficher holds the current value. On screen, a
        /// null or empty value shows a localized column label instead.
        /// </summary>
        public class AssociationCSVColonne
        {
            public FrameworkElement Element { get; set; }
            public int ColonneCSV { get; set; }
            public string ValeurAfficher { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationCSVColonne(FrameworkElement element, int colonneCSV, string valeurAfficher, int id)
            {
                Element = element;
                ColonneCSV = colonneCSV;
                ValeurAfficher = valeurAfficher;
                this.idMultiVariable = id;
            }
        }
        /// <summary>
        /// ListeDirecte is the fallback text. Print uses it when ValeurAfficher is null, and the
        /// screen uses it when ValeurAfficher is null or empty.
        /// </summary>
        public class AssociationListeDirecte
        {
            public FrameworkElement Element { get; set; }
            public string ListeDirecte { get; set; }
            public string ValeurAfficher { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationListeDirecte(FrameworkElement element, string listeDirecte, string valeurAfficher, int id)
            {
                Element = element;
                ListeDirecte = listeDirecte;
                ValeurAfficher = valeurAfficher;
                this.idMultiVariable = id;
            }
        }
        /// <summary>
        /// Valeur is the scanned text. When it is empty, the screen shows a waiting label while
        /// print adds nothing.
        /// </summary>
        public class AssociationScan
        {
            public FrameworkElement Element { get; set; }
            public bool Actif { get; set; }
            public string Valeur { get; set; }
            public int idMultiVariable { get; set; }
            public AssociationScan(FrameworkElement element, bool actif, string valeur, int id)
            {
                Element = element;
                Actif = actif;
                Valeur = valeur;
                this.idMultiVariable = id;
            }
        }
        /// <summary>
        /// ValeurCourante is a CSV line number and Colonne a column. Print reads line
        /// ValeurCourante + index × Incrementation, and ValeurDeDepartEnregistrer is the line a
        /// reset returns to.
        /// </summary>
        public class AssociationsSerie
        {
            public FrameworkElement Element { get; set; }
            public int Colonne { get; set; }
            public int ValeurCourante { get; set; }
            public int Incrementation { get; set; }
            public int ValeurDeDepartEnregistrer { get; set; }
            public int idMultiVariable { get; set; }
            /// <summary>
            /// The constructor takes the id before the saved start line, which is the reverse of
            /// the property order, so arguments must be passed in this order.
            /// </summary>
            public AssociationsSerie(FrameworkElement element, int colonne, int valeurCourante, int incrementation, int id, int valDep)
            {
                Element = element;
                Colonne = colonne;
                ValeurCourante = valeurCourante;
                Incrementation = incrementation;
                this.ValeurDeDepartEnregistrer = valDep;
                this.idMultiVariable = id;
            }
        }

        /// <summary>
        /// Colonne and Liste record other date sources. When both are null, a screen refresh copies
        /// NombreJours into NombreFinalDeJours. FormatDate is either a .NET date pattern or one of
        /// the three special keys handled by the refresh and print paths.
        /// </summary>
        public class AssociationsDateVariable
        {
            public FrameworkElement Element { get; set; }
            public int? Colonne { get; set; }
            public string Liste { get; set; }
            public string NombreJours { get; set; }
            public int? NombreFinalDeJours { get; set; }
            public FrameworkElement TextDateLien { get; set; }
            public string ChoixDate { get; set; }
            public bool? DateAutomatique { get; set; }
            public int idMultiVariable { get; set; }
            public string FormatDate { get; set; }

            /// <summary>
            /// nombreFinalDeJours defaults to 0 and formatDate to a day/month/year pattern, so
            /// callers that pass neither get no day offset and that display format.
            /// </summary>
            public AssociationsDateVariable(
                FrameworkElement element,
                int? colonneCSV,
                bool? dateAutomatique,
                string listeDirecte,
                string nombreJourFixe,
                FrameworkElement texteDateLien,
                string choixDate,
                int id,
                int? nombreFinalDeJours = 0,
                string formatDate = "dd/MM/yyyy"
            )
            {
                Element = element;
                Colonne = colonneCSV;
                Liste = listeDirecte;
                NombreJours = nombreJourFixe;
                NombreFinalDeJours = nombreFinalDeJours;
                TextDateLien = texteDateLien;
                ChoixDate = choixDate;
                DateAutomatique = dateAutomatique;
                this.idMultiVariable = id;
                FormatDate = formatDate;
            }
        }

        // Snapshot des associations actuelles pour les restaurer si l'utilisateur annule la modification
        public class SnapshotVariables
        {
            /// <summary>
            /// The snapshot covers every per-type variable list of this class. Date texts, code and
            /// RFID associations and the grid-level bindings are not copied; for those, only the
            /// text or content in TexteOriginal is kept.
            /// </summary>
            public List<ElvoLio.Controleur.Variables.AssociationManager.MultiVariable> Multi { get; set; } = new List<AssociationManager.MultiVariable>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationCSVColonne> Csv { get; set; } = new List<AssociationManager.AssociationCSVColonne>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationListeDirecte> Directe { get; set; } = new List<AssociationManager.AssociationListeDirecte>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationsSerie> Serie { get; set; } = new List<AssociationManager.AssociationsSerie>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationScan> Scan { get; set; } = new List<AssociationManager.AssociationScan>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationsDateVariable> Date { get; set; } = new List<AssociationManager.AssociationsDateVariable>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationNumero> Numero { get; set; } = new List<AssociationManager.AssociationNumero>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationRS232> Rs232 { get; set; } = new List<AssociationManager.AssociationRS232>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationEthernet> Ethernet { get; set; } = new List<AssociationManager.AssociationEthernet>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationFixe> Fixe { get; set; } = new List<AssociationManager.AssociationFixe>();
            public List<ElvoLio.Controleur.Variables.AssociationManager.AssociationElement> Lien { get; set; } = new List<AssociationManager.AssociationElement>();
            public string TexteOriginal { get; set; } = ""; // pour TextBox/Code/Rfid
        }

        /// <summary>
        /// The lists hold the same association objects, not copies. Any later change to a field of
        /// an existing association is therefore also seen in the snapshot, and only additions and
        /// removals are undone.
        /// </summary>
        public static SnapshotVariables PrendreSnapshotVariables(FrameworkElement element)
        {
            var snap = new SnapshotVariables();
            // récupérer contenu courant (Texte pour TextBox, ou Contenu pour code/rfid)
            string texteOriginal = "";
            // A TextBox keeps its visible text, and an Image keeps the content of its code or RFID
            // association. Any other element kind keeps an empty string.
            if (element is TextBox tb)
            {
                texteOriginal = tb.Text;
            }
            else if (element is Image img)
            {
                // The code is looked up by the Image reference here, while the print path looks
                // codes up by name.
                var assocCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(img);
                if (assocCode != null) texteOriginal = assocCode.Contenu;

                // When an image has both a code and an RFID association, the RFID content is the
                // one kept.
                var assocRfid2 = AssociationManagerRfid.FindAssociationByRfid(img);
                if (assocRfid2 != null) texteOriginal = assocRfid2.Contenu;
            }
            snap.TexteOriginal = texteOriginal;

            // multi-variables pour ce composant
            snap.Multi = MultiVariables.Where(x => x.Element == element).ToList();

            // Each list is filtered on the exact element reference. Links are taken where this
            // element is ElementEsclave, matching what getRemoveLesVariable removes during a
            // restore.
            snap.Csv = AssociationByCSVColonne.Where(x => x.Element == element).ToList();
            snap.Directe = AssociationByListeDirecte.Where(x => x.Element == element).ToList();
            snap.Serie = AssociationsBySerie.Where(x => x.Element == element).ToList();
            snap.Scan = AssociationsByScan.Where(x => x.Element == element).ToList();
            snap.Date = AssociationsByDateVariable.Where(x => x.Element == element).ToList();
            snap.Numero = AssociationsByNumero.Where(x => x.Element == element).ToList();
            snap.Rs232 = AssociationsByRS232.Where(x => x.Element == element).ToList();
            snap.Ethernet = AssociationsByEthernet.Where(x => x.Element == element).ToList();
            snap.Fixe = AssociationByFixe.Where(x => x.Element == element).ToList();
            snap.Lien = AssociationElements.Where(x => x.ElementEsclave == element).ToList();

            return snap;
        }

        /// <summary>
        /// Undoes edits to one element's variables by deleting whatever it has now, adding back the
        /// snapshotted objects, restoring its text or code content, and refreshing it. The removal
        /// must come first, or restored entries would sit beside newly added ones.
        /// </summary>
        public static async Task RestaurerSnapshotVariables(FrameworkElement element, SnapshotVariables snapshot)
        {

            // Supprimer d’abord tout ce qui a pu être ajouté après le snapshot pour cet élément
            getRemoveLesVariable(element);
            // MultiVariables must be emptied separately because getRemoveLesVariable leaves them.
            // Without this step, the AddRange below would add the snapshotted slots beside the
            // current ones and the text would repeat parts.
            RemoveAllMultiVariablesByName(element);

            // Re-ajouter l’ancien état pour cet élément
            MultiVariables.AddRange(snapshot.Multi);

            // Restored entries are appended at the end of each list. Position within a per-type
            // list does not change the display, because text order comes from
            // MultiVariable.Emplacement and lookups match by element and id.
            AssociationByCSVColonne.AddRange(snapshot.Csv);
            AssociationByListeDirecte.AddRange(snapshot.Directe);
            AssociationsBySerie.AddRange(snapshot.Serie);
            AssociationsByScan.AddRange(snapshot.Scan);
            AssociationsByDateVariable.AddRange(snapshot.Date);
            AssociationsByNumero.AddRange(snapshot.Numero);
            AssociationsByRS232.AddRange(snapshot.Rs232);
            AssociationsByEthernet.AddRange(snapshot.Ethernet);
            AssociationByFixe.AddRange(snapshot.Fixe);
            AssociationElements.AddRange(snapshot.Lien);

            // restaurer le texte/source
            if (element is TextBox tb)
            {
                // The text is restored before the refresh at the end. If the element has
                // variables, getMettreAJourVariable rebuilds and overwrites it from them, so
                // TexteOriginal stays visible only for an element without variables.
                tb.Text = snapshot.TexteOriginal;
                var txt = ElementTexteEnregistre.TrouverDepuisTextBox(tb);
                // The cursor is hidden after restoring, so the restored text shows without its
                // editing caret.
                if (txt != null && txt.Curseur != null) txt.Curseur.Visibility = Visibility.Collapsed;
            }
            else if (element is Image img)
            {
                // The code content is set and the code redrawn in its parent grid only when this
                // image has a code association and a parent grid is found.
                var assocCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(img);
                if (assocCode != null)
                {
                    assocCode.Contenu = snapshot.TexteOriginal;
                    var utils = new Control_Utils();
                    var grid = utils.FindParentGrid(img);
                    if (grid != null) Element_Code.ModifierCode(grid, assocCode, false);
                }
                // The RFID content is only set here. The refresh below redraws the RFID only when
                // its rebuilt text differs from this content.
                var assocRfid = AssociationManagerRfid.FindAssociationByRfid(img);
                if (assocRfid != null)
                {
                    assocRfid.Contenu = snapshot.TexteOriginal;
                }
            }

            // mettre à jour seulement cet élément
            await AssociationManager.getMettreAJourVariable(element);
        }
        /// <summary>
        /// A slot is appended without checking for an existing slot at the same emplacement.
        /// Calling it twice with 3 gives two slots with id 3, and both look up the same
        /// association, so its text appears twice.
        /// </summary>
        public static void updateMultiVariable(FrameworkElement frameworkElement, string typeVariable, int emplacement)
        {
            // The emplacement is also used as the IdVariable, which is why other lookups can match
            // a type association by either of these numbers.
            MultiVariables.Add(new MultiVariable(frameworkElement, emplacement, typeVariable, emplacement));
        }

        /// <summary>
        /// This keeps at most one saved value per element and id by replacing any previous entry.
        /// </summary>
        public static void mettreAJourDernierValeur(FrameworkElement element, int id, string val)
        {
            // The lookup matches the element reference and the id. The old entry is removed and a
            // new one appended, rather than being edited in place.
            var findOne = FindAssociationByElementNameDerniereValeur(element, id);
            if (findOne != null)
            {
                AssociationManager.saveDerniereValeurDuneVariable.Remove(findOne);
            }
            AssociationManager.saveDerniereValeurDuneVariable.Add(new sauvegarderDerniereValeur(element, id, val));
        }

        /// <summary>
        /// Copies the grid-level bindings of sourceElement (blocking, text limit, cut) to
        /// newElement, each only when the source has one.
        /// </summary>
        public static void GetAjouterAssociationGridDepuisExistant(Grid newElement, Grid sourceElement)
        {
            var associationBloquage = AssociationBloquage.FindAssociationByBloquage(sourceElement);
            if (associationBloquage != null)
            {
                // A new Bloquage object is made for the new grid rather than reusing the source's
                // entry, so the two grids hold separate entries.
                AssociationBloquage.AssociationsBloquageElem.Add(new AssociationBloquage.Bloquage(newElement, associationBloquage.bloquer));
            }

            var associationlimite = AssociationLimiteTexte.FindAssociation(sourceElement);
            if (associationlimite != null)
            {
                // Only the limit flag is copied; the second value restarts at 0 on the new grid.
                AssociationLimiteTexte.AssociationsLimite.Add(new AssociationLimiteTexte.LimiteTexte(newElement, associationlimite.EstLimite, 0));
            }

            var associationCoupe = AssociationCoupe.AssociationsCoupe.FirstOrDefault(a => a.GridParent == sourceElement);
            if (associationCoupe != null)
            {
                // The cut entry for the new grid comes from GetOuCreer and is then filled by
                // CopierDepuis from the source's entry.
                var nouvelleAssoCoupe = AssociationCoupe.GetOuCreer(newElement);
                nouvelleAssoCoupe.CopierDepuis(associationCoupe);
            }
        }
        /// <summary>
        /// Copies every variable of sourceElement onto newElement, renumbering them 1, 2, 3 in
        /// source IdVariable order. When the current tab has none, the first cached tab that holds
        /// the source's variables is used instead.
        /// </summary>
        public static void GetAjouterAssociationDepuisExistant(FrameworkElement newElement, FrameworkElement sourceElement)
        {
            // Récupérer les variables du sourceElement (dans l'onglet courant OU depuis le cache si pas trouvé)
            var sourceVariables = FindAssociationsByMultiVariable(sourceElement).OrderBy(v => v.IdVariable).ToList();

            // Si pas trouvé dans l'onglet courant, chercher dans le cache
            Ouvrir_Fichier.CacheOngletRAM sourceCache = null;

            // The cache is searched only when the current tab has no slot for the source with an
            // IdVariable of 1 or more. The first cached tab with matching slots wins, and every
            // per-type lookup below then reads from that same tab.
            if (sourceVariables.Count == 0)
            {
                // Chercher dans tous les onglets cachés
                foreach (var cache in Ouvrir_Fichier.CacheVisuelOnglets.Values)
                {
                    // Cached slots are filtered as FindAssociationsByMultiVariable filters live
                    // ones: by element reference and IdVariable of at least 1, sorted by
                    // IdVariable.
                    var foundVars = cache.MultiVars
                        .Where(v => v.Element == sourceElement && v.IdVariable >= 1)
                        .OrderBy(v => v.IdVariable)
                        .ToList();
                    if (foundVars.Count > 0)
                    {
                        sourceVariables = foundVars;
                        sourceCache = cache;
                        break;
                    }
                }
            }

            // The counter advances once per source variable, even when the matching association is
            // not found or the type is not one of the listed cases. That leaves a gap in the
            // numbering, so a new Emplacement can differ from the source's.
            int incrementEmplacement = 1;

            // Slots are read in IdVariable order, not Emplacement order, so the copy's display
            // order follows the source ids. Example: source slots with ids 2 and 5, both found,
            // become emplacements 1 and 2.
            foreach (var asso in sourceVariables)
            {
                switch (asso.TypeVariable)
                {
                    // Each case looks the association up with the source's IdVariable but stores
                    // the copy under incrementEmplacement, which updateMultiVariable also uses as
                    // the new slot's id and emplacement.
                    case "Liste CSV":
                        // Chercher dans le cache si la source y a été trouvée, sinon dans l'onglet courant
                        var findOneCSV = sourceCache != null
                            ? sourceCache.CsvColonnes.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementCSV(sourceElement, asso.IdVariable);
                        if (findOneCSV != null)
                        {
                            // The copy keeps the column but gets a null displayed value, so it
                            // shows the column label until data is read.
                            AssociationByCSVColonne.Add(new AssociationCSVColonne(newElement, findOneCSV.ColonneCSV, null, incrementEmplacement));
                            updateMultiVariable(newElement, "Liste CSV", incrementEmplacement);
                            // The saved last value is a type label, not the source's data.
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "CSV");
                        }
                        break;

                    case "Liste directe":
                        var findOneDirecte = sourceCache != null
                            ? sourceCache.ListeDirectes.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameDirecte(sourceElement, asso.IdVariable);
                        if (findOneDirecte != null)
                        {
                            // As with CSV, the displayed value is cleared, so the copy shows the
                            // list text until ValeurAfficher is set.
                            AssociationByListeDirecte.Add(new AssociationListeDirecte(newElement, findOneDirecte.ListeDirecte.ToString(), null, incrementEmplacement));
                            updateMultiVariable(newElement, "Liste directe", incrementEmplacement);
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "Directe");
                        }
                        break;

                    case "Série":
                        var findOneSerie = sourceCache != null
                            ? sourceCache.Series.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameSerie(sourceElement, asso.IdVariable);
                        if (findOneSerie != null)
                        {
                            // The series keeps the source's current line and step, so the copy
                            // continues from where the source is now. The saved start line is
                            // carried over for later resets.
                            AssociationsBySerie.Add(new AssociationsSerie(newElement, findOneSerie.Colonne, findOneSerie.ValeurCourante, findOneSerie.Incrementation, incrementEmplacement, findOneSerie.ValeurDeDepartEnregistrer));
                            updateMultiVariable(newElement, "Série", incrementEmplacement);
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "Série");
                        }
                        break;

                    case "Fixe":
                        var findOneFixe = sourceCache != null
                            ? sourceCache.Fixes.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameFixe(sourceElement, asso.IdVariable);
                        if (findOneFixe != null)
                        {
                            string texteFixe = findOneFixe.Text;
                            // For Fixe, the saved last value is the fixed text itself.
                            updateMultiVariable(newElement, "Fixe", incrementEmplacement);
                            mettreAJourDernierValeur(newElement, incrementEmplacement, texteFixe);
                            AssociationByFixe.Add(new AssociationFixe(newElement, texteFixe, incrementEmplacement));
                        }
                        break;

                    case "Lien":
                        var findOneLien = sourceCache != null
                            ? sourceCache.Elements.FirstOrDefault(a => a.ElementEsclave == sourceElement && a.IdVariable == asso.IdVariable)
                            : FindAssociationByElementNameLien(sourceElement, asso.IdVariable);
                        // The new link points to the live control found by the parent's name
                        // rather than the cached reference. If neither a text element nor a code
                        // has that name, a MultiVariable "Lien" entry is still added without an
                        // AssociationElement.
                        if (findOneLien?.ElementParent != null)
                        {
                            updateMultiVariable(newElement, "Lien", incrementEmplacement);
                            // The parent is searched by name among text elements first and then
                            // among codes. A text element with that name takes priority over a
                            // code with the same name.
                            var textBox = ElementTexteEnregistre.TrouverDepuisTextBoxNom(findOneLien.ElementParent.Name);
                            var code = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(findOneLien.ElementParent.Name);
                            if (textBox != null)
                            {
                                AssociationElements.Add(new AssociationElement(newElement, incrementEmplacement, textBox.InputTexte));
                            }
                            else if (code != null)
                            {
                                AssociationElements.Add(new AssociationElement(newElement, incrementEmplacement, code.Image));
                            }
                        }
                        break;

                    case "Scan":
                        var findOneScan = sourceCache != null
                            ? sourceCache.Scans.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameScan(sourceElement, asso.IdVariable);
                        if (findOneScan != null)
                        {
                            // A copied scan always starts active and empty; the scanned value of
                            // the source is not copied.
                            AssociationsByScan.Add(new AssociationScan(newElement, true, "", incrementEmplacement));
                            // No last value is saved for a copied scan, unlike most other types.
                            updateMultiVariable(newElement, "Scan", incrementEmplacement);
                        }
                        break;

                    case "Numéro":
                        var findOneNumero = sourceCache != null
                            ? sourceCache.Numeros.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameNumero(sourceElement, asso.IdVariable);
                        if (findOneNumero != null)
                        {
                            // On reprend la configuration et la valeur actuelle du numéro source
                            int newDepart = findOneNumero.Depart;
                            int newValeurActuelle = findOneNumero.ValeurActuelle;
                            int newLimite = findOneNumero.Limite;
                            int newIncrement = findOneNumero.Increment;
                            int newRepetition = findOneNumero.Repetition;
                            int newNombreDeZero = findOneNumero.NombreDeZero;

                            // On garde les zéros de padding si renseignés
                            string valuePadded = newValeurActuelle.ToString();
                            if (newNombreDeZero > valuePadded.Length)
                                valuePadded = valuePadded.PadLeft(newNombreDeZero, '0');

                            // The saved last value is the padded current value. Example:
                            // ValeurActuelle 7 with NombreDeZero 3 saves "007".
                            mettreAJourDernierValeur(newElement, incrementEmplacement, valuePadded);
                            // RepetitionEnCours restarts at 1 for the copy, while the current
                            // value is kept from the source.
                            AssociationsByNumero.Add(new AssociationNumero(
                                newElement, newDepart, newValeurActuelle, newLimite, newIncrement, newRepetition, newNombreDeZero, 1, incrementEmplacement));
                            updateMultiVariable(newElement, "Numéro", incrementEmplacement);
                        }
                        break;

                    case "RS232":
                        var findOneRS232 = sourceCache != null
                            ? sourceCache.RS232s.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameRS232(sourceElement, asso.IdVariable);
                        if (findOneRS232 != null)
                        {
                            // All port settings and the last displayed value are copied, so the
                            // copy shows the source's last reading until it is updated.
                            AssociationsByRS232.Add(new AssociationRS232(newElement, findOneRS232.PortCOM, findOneRS232.VitesseSerial, findOneRS232.ValeurFlux, findOneRS232.ValeurParity, findOneRS232.ValeurStopBit, findOneRS232.ValeurDataBit, findOneRS232.ValeurAfficher, incrementEmplacement));
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "RS232");
                            updateMultiVariable(newElement, "RS232", incrementEmplacement);
                        }
                        break;

                    case "Ethernet":
                        var findOneEthernet = sourceCache != null
                            ? sourceCache.Ethernets.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameEthernet(sourceElement, asso.IdVariable);
                        if (findOneEthernet != null)
                        {
                            // The address, port and last displayed value are copied, so the copy
                            // shows the source's current value.
                            AssociationsByEthernet.Add(new AssociationEthernet(newElement, findOneEthernet.AdresseIP, findOneEthernet.Port, findOneEthernet.ValeurAfficher, incrementEmplacement));
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "Ethernet");
                            updateMultiVariable(newElement, "Ethernet", incrementEmplacement);
                        }
                        break;

                    case "Date":
                        var findOneDate = sourceCache != null
                            ? sourceCache.DateVariables.FirstOrDefault(a => a.Element == sourceElement && a.idMultiVariable == asso.IdVariable)
                            : FindAssociationByElementNameDateVariable(sourceElement, asso.IdVariable);
                        if (findOneDate != null)
                        {
                            // On clone le FormatDate existant (fallback si jamais null)
                            string newFormat = findOneDate.FormatDate ?? "dd/MM/yyyy";

                            // GetValueOrDefault turns a null automatic flag into false.
                            // NombreFinalDeJours restarts at 0, and TextDateLien still points at
                            // the same linked control as the source.
                            var nouvelleDate = new AssociationsDateVariable(
                                newElement,
                                findOneDate.Colonne,
                                findOneDate.DateAutomatique.GetValueOrDefault(),
                                findOneDate.Liste,
                                findOneDate.NombreJours,
                                findOneDate.TextDateLien,
                                findOneDate.ChoixDate,
                                incrementEmplacement,
                                nombreFinalDeJours: 0,
                                formatDate: newFormat
                            );

                            AssociationsByDateVariable.Add(nouvelleDate);
                            updateMultiVariable(newElement, "Date", incrementEmplacement);
                            mettreAJourDernierValeur(newElement, incrementEmplacement, "Date");
                        }
                        break;
                }

                incrementEmplacement++;
            }
        }

        /// <summary>
        /// Rebuilds the displayed text of an element from its variables in Emplacement order,
        /// writes it to the TextBox, code or RFID, then refreshes elements that link to this one.
        /// The visited set is shared across the recursion so that each element is processed once
        /// per call tree and cycles stop.
        /// </summary>
        public static async Task getMettreAJourVariable(FrameworkElement element, HashSet<FrameworkElement> visited = null)
        {
            // A top-level call passes no set and gets a fresh one. Recursive calls for parents and
            // dependents pass theirs on, so one refresh shares one set.
            if (visited == null)
                visited = new HashSet<FrameworkElement>();

            // HashSet.Add returns false for an element already seen. This is the guard that ends
            // link cycles in both directions.
            if (!visited.Add(element))
                return; // déjà traité, évite les cycles

            // Slots come in Emplacement order. Each slot's type then selects which per-type list
            // to search by element and IdVariable.
            var listAssoUnElement = FindAllAssociationsByElementName(element);
            // An element with no variables keeps its current text, and its linked elements are not
            // refreshed either, because the method returns before the final propagation.
            if (listAssoUnElement == null || listAssoUnElement.Count == 0)
                return;

            var newTexte = new StringBuilder();

            // The ports and clients are initialised on every call, including every recursive call,
            // before any value is appended.
            await GestionRS232.Instance.InitializeSerialPorts();
            await GestionEthernet.Instance.InitializeEthernetClients();

            // A type name that matches no case adds nothing to the text.
            foreach (var asso in listAssoUnElement)
            {
                switch (asso.TypeVariable)
                {
                    case "Numéro":
                        var numero = FindAssociationByElementNameNumero(element, asso.IdVariable);
                        if (numero != null)
                        {
                            // valeur d'affichage = valeur actuelle, capée par limite si besoin
                            var valeurCalculee = numero.ValeurActuelle;
                            // A Limite of 0 or less means no cap. Example: ValeurActuelle 120 with
                            // Limite 99 shows 99.
                            if (numero.Limite > 0 && valeurCalculee > numero.Limite)
                                valeurCalculee = numero.Limite;

                            // Padding only adds leading zeros. Example: 5 with NombreDeZero 4
                            // gives "0005", while 12345 stays as it is.
                            string valueStr = valeurCalculee.ToString();

                            if (numero.NombreDeZero > valueStr.Length)
                                valueStr = valueStr.PadLeft(numero.NombreDeZero, '0');

                            newTexte.Append(valueStr);
                        }
                        break;

                    case "Série":
                        var serie = FindAssociationByElementNameSerie(element, asso.IdVariable);
                        if (serie != null)
                        {
                            // A provider is opened for each series on each refresh. When no file
                            // is loaded, a placeholder showing the line number is displayed
                            // instead of a value.
                            var csvProvider = new CsvVariableProvider(true); // ouverture unique (read-ahead)
                            if (csvProvider.FichierCharge)
                            {
                                // The screen always reads the current line ValeurCourante at
                                // column Colonne. Moving to later lines happens only in the print
                                // calculation.
                                newTexte.Append(csvProvider.ObtenirValeurLigne(serie.ValeurCourante, serie.Colonne));
                            }
                            else
                                newTexte.Append($"Série (Ligne {serie.ValeurCourante})");
                        }
                        break;

                    case "Lien":
                        // The parent is refreshed first with the same visited set, so its text is
                        // current before it is appended. If the parent was already visited in this
                        // call tree, its text is used as it stands.
                        var lienD = FindAssociationByElementNameLien(element, asso.IdVariable);
                        if (lienD != null && lienD.ElementParent != null)
                        {
                            // Récursif sur le parent avec le même visited
                            await getMettreAJourVariable(lienD.ElementParent, visited);

                            // Puis on ajoute la valeur du parent dans le texte courant
                            if (lienD.ElementParent is TextBox tb)
                                newTexte.Append(tb.Text);
                            else if (lienD.ElementParent is Image img)
                            {
                                // For an Image parent, only a code association is read here, so an
                                // RFID parent adds nothing to the linked text.
                                var findLienCode = AssociationManagerCode.FindAssociationByCode(img);
                                if (findLienCode != null) newTexte.Append(findLienCode.Contenu);
                            }
                        }
                        break;

                    case "Date":
                        var dateF = FindAssociationByElementNameDateVariable(element, asso.IdVariable);
                        if (dateF != null)
                        {
                            // The base date is today unless a linked date element or a parsable
                            // ChoixDate is given. An unparsable ChoixDate leaves TryParse's
                            // default value, which is DateTime.MinValue.
                            DateTime dateBase = DateTime.Now;

                            // Only an explicit true counts. A null DateAutomatique takes the
                            // linked-text or ChoixDate branch.
                            if (dateF.DateAutomatique == true)
                            {
                                dateBase = DateTime.Now;
                            }
                            else
                            {
                                if (dateF.TextDateLien != null)
                                {
                                    // The linked text's saved date is used only when an
                                    // AssociationDate exists for it. Otherwise the base stays at
                                    // today's date.
                                    var assoDate = AssociationDate.FindAssociation(dateF.TextDateLien);
                                    if (assoDate != null)
                                        dateBase = assoDate.DateSave;
                                }
                                else if (dateF.ChoixDate != null)
                                {
                                    DateTime.TryParse(dateF.ChoixDate, out dateBase);
                                }
                            }

                            // On applique "Nombre de jours" une seule fois
                            if (dateF.NombreJours != null && int.TryParse(dateF.NombreJours, out int nj))
                            {
                                // NombreJours is stored into NombreFinalDeJours only when the date
                                // has no CSV column and no list as its source. With any other
                                // source, the previously stored NombreFinalDeJours offset is used
                                // instead.
                                if (dateF.Colonne == null && dateF.Liste == null)
                                    dateF.NombreFinalDeJours = nj;   // source = lien ou date système
                            }

                            // Example: a base date with NombreFinalDeJours 10 moves ten days
                            // later. A null offset adds no days.
                            var newDate = dateBase.AddDays(dateF.NombreFinalDeJours ?? 0);

                            // Choix du format : support des 3 formats spéciaux
                            string fmt = string.IsNullOrEmpty(dateF.FormatDate) ? "dd/MM/yyyy" : dateF.FormatDate;

                            string dateStr = "";
                            // The format is checked against the three special keys first, so those
                            // keys never reach DateTime.ToString as a pattern.
                            switch (fmt)
                            {
                                // ISO 8601 week number, as on screen, formatted on two digits.
                                case "WEEK_NUMBER":
                                    dateStr = System.Globalization.ISOWeek.GetWeekOfYear(newDate).ToString("00");
                                    break;
                                case "DAY_YEARS":
                                    // Example: February 1 gives "032".
                                    dateStr = newDate.DayOfYear.ToString("000");
                                    break;
                                case "DAY_WEEK":
                                    // DayOfWeek counts Sunday as 0; it is remapped to 7 so the
                                    // values run from Monday 1 to Sunday 7.
                                    int d = (int)newDate.DayOfWeek;
                                    if (d == 0) d = 7;
                                    dateStr = d.ToString();
                                    break;
                                default:
                                    // Any other value is used as a .NET custom date format string,
                                    // so an invalid pattern throws a FormatException here.
                                    dateStr = newDate.ToString(fmt);
                                    break;
                            }

                            newTexte.Append(dateStr);
                        }
                        break;
                    case "RS232":
                        var rs232 = FindAssociationByElementNameRS232(element, asso.IdVariable);
                        if (rs232 != null)
                        {
                            // The last stored ValeurAfficher is shown as it is, and a null value
                            // appends nothing.
                            newTexte.Append(rs232.ValeurAfficher);
                        }
                        break;
                    case "Liste CSV":
                        var assoCsv = FindAssociationByElementCSV(element, asso.IdVariable);
                        if (assoCsv != null)
                        {
                            // A null or empty value shows the localized label, a dash and the
                            // column number, so an unread column is still identified on screen.
                            if (string.IsNullOrEmpty(assoCsv.ValeurAfficher))
                                newTexte.Append($"{_lang.GetFromPage("Modification", "Colonne_CSV_Variable")} - {assoCsv.ColonneCSV}");
                            else
                                newTexte.Append(assoCsv.ValeurAfficher);
                        }
                        break;
                    case "Liste directe":
                        var assoDirecte = FindAssociationByElementNameDirecte(element, asso.IdVariable);
                        if (assoDirecte != null)
                        {
                            // With no chosen value, the list text itself is shown.
                            if (string.IsNullOrEmpty(assoDirecte.ValeurAfficher))
                                newTexte.Append($"{assoDirecte.ListeDirecte}");
                            else
                                newTexte.Append(assoDirecte.ValeurAfficher);
                        }
                        break;
                    case "Scan":
                        var assoScan = FindAssociationByElementNameScan(element, asso.IdVariable);
                        if (assoScan != null)
                        {
                            if (string.IsNullOrEmpty(assoScan.Valeur))
                            {
                                // The localized waiting text is used, or the built-in French text
                                // when the lookup returns null.
                                newTexte.Append(AssociationManager._lang.GetFromPage("Modification", "new_Scan_Variable") ?? "Attente d'un scan");
                            }
                            else
                                newTexte.Append(assoScan.Valeur);
                        }
                        break;
                    case "Fixe":
                        var assoFixe = FindAssociationByElementNameFixe(element, asso.IdVariable);
                        if (assoFixe != null)
                        {
                            newTexte.Append(assoFixe.Text);
                        }
                        break;
                    case "Ethernet":
                        var assoEthernet = FindAssociationByElementNameEthernet(element, asso.IdVariable);
                        if (assoEthernet != null)
                        {
                            newTexte.Append(assoEthernet.ValeurAfficher);
                        }
                        break;
                }
            }

            // The whole text is built before anything is applied. If a slot throws, for example on
            // a bad date pattern, the element's text stays unchanged.
            var texteFinal = newTexte.ToString();

            // Appliquer le résultat sur l'élément courant
            if (element is TextBox tbRoot)
            {
                // Assigning only on change avoids re-raising TextChanged and redrawing when the
                // text is identical.
                if (tbRoot.Text != texteFinal) // anti-clignotement
                    tbRoot.Text = texteFinal;
            }
            else if (element is Image imgRoot)
            {
                // déterminer si c’est un code ou un RFID via le nom
                if (imgRoot.Name.StartsWith("Rfid"))
                {
                    // RFID and code images are told apart by the name prefix. In this method, any
                    // Image whose name does not start with "Rfid" is treated as a code.
                    var findRfid = AssociationManagerRfid.FindAssociationByRfid(imgRoot);
                    var grid = new Control_Utils().FindParentGrid(imgRoot);
                    // The code or RFID is redrawn only when its content changed and its grid was
                    // found. The side panel is updated only when this grid has focus.
                    if (findRfid != null && grid != null && findRfid.Contenu != texteFinal)
                    {
                        findRfid.Contenu = texteFinal;
                        Element_Rfid.MettreAJourVisuelRfid(imgRoot);

                        if (Application.Current.MainWindow is W_Principal w && w.gridFocus == grid)
                        {
                            w.tb_Donnees_Rfid.Text = texteFinal;
                        }
                    }
                }
                else
                {
                    var findCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(imgRoot);
                    var grid = new Control_Utils().FindParentGrid(imgRoot);
                    if (findCode != null && grid != null && findCode.Contenu != texteFinal)
                    {
                        findCode.Contenu = texteFinal;
                        // ModifierCode redraws the code in its parent grid. Both calls in this
                        // class pass false as its third argument.
                        Element_Code.ModifierCode(grid, findCode, false);

                        if (Application.Current.MainWindow is W_Principal w && w.gridFocus == grid)
                        {
                            w.tb_Donnees_Code.Text = texteFinal;
                        }
                    }
                }
            }

            // Si j’ai un lien sortant, je remets à jour mes parents liés
            await getMettreAJourLien(element, visited);
        }


        /// <summary>
        /// Refreshes every element that takes this element as its link parent, in IdVariable order.
        /// Links with an IdVariable below 1 are skipped by the lookup.
        /// </summary>
        public static async Task getMettreAJourLien(FrameworkElement elementParent, HashSet<FrameworkElement> visited)
        {
            // Dependents are found by their ElementParent reference. Any dependent already in
            // visited returns at once, so the element that started this refresh is not rebuilt
            // again.
            var findListeAsso = FindAssociationByElementNameLienList(elementParent);
            if (findListeAsso == null) return;

            foreach (var asso in findListeAsso)
            {
                // Null dependents are skipped. The others are refreshed one after another, each
                // awaited before the next starts.
                if (asso.ElementEsclave != null)
                {
                    await getMettreAJourVariable(asso.ElementEsclave, visited);
                }
            }
        }

        /// <summary>
        /// Each variable type has two lookups: by element alone, which returns the first entry in
        /// list order, and by element plus idMultiVariable, which selects one slot. Both return
        /// null when nothing matches.
        /// </summary>
        public static AssociationEthernet FindAssociationByElementNameEthernet(FrameworkElement Element)
        {
            return AssociationManager.AssociationsByEthernet.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationEthernet FindAssociationByElementNameEthernet(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsByEthernet.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationsDateVariable FindAssociationByElementNameDateVariable(FrameworkElement Element)
        {
            return AssociationManager.AssociationsByDateVariable.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationsDateVariable FindAssociationByElementNameDateVariable(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsByDateVariable.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationScan FindAssociationByElementNameScan(FrameworkElement Element)
        {
            return AssociationManager.AssociationsByScan.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationScan FindAssociationByElementNameScan(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsByScan.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationsSerie FindAssociationByElementNameSerie(FrameworkElement Element)
        {
            return AssociationManager.AssociationsBySerie.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationsSerie FindAssociationByElementNameSerie(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsBySerie.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationNumero FindAssociationByElementNameNumero(FrameworkElement Element)
        {
            return AssociationManager.AssociationsByNumero.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationNumero FindAssociationByElementNameNumero(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsByNumero.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        /// <summary>
        /// Without an id, this returns whichever saved value for the element comes first in the
        /// list.
        /// </summary>
        public static sauvegarderDerniereValeur FindAssociationByElementNameDerniereValeur(FrameworkElement Element)
        {
            return AssociationManager.saveDerniereValeurDuneVariable.FirstOrDefault(a => a.Element == Element);
        }
        public static saveDerniereValeurElement GetLaDerniereValeurDunElement(FrameworkElement Element)
        {
            return AssociationManager.saveDerniereValeurDunElement.FirstOrDefault(a => a.Element == Element);
        }
        public static sauvegarderDerniereValeur FindAssociationByElementNameDerniereValeur(FrameworkElement Element, int id)
        {
            return AssociationManager.saveDerniereValeurDuneVariable.FirstOrDefault(a => a.Element == Element && a.IdVariable == id);
        }
        public static AssociationFixe FindAssociationByElementNameFixe(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationByFixe.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationCSVColonne FindAssociationByElementCSV(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationByCSVColonne.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationElement FindAssociationByElementNameLien(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationElements.FirstOrDefault(a => a.ElementEsclave == Element && a.IdVariable == id);
        }
        public static AssociationFixe FindAssociationByElementNameFixe(FrameworkElement Element)
        {
            return AssociationManager.AssociationByFixe.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationListeDirecte FindAssociationByElementNameDirecte(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationByListeDirecte.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        public static AssociationListeDirecte FindAssociationByElementNameDirecte(FrameworkElement Element)
        {
            return AssociationManager.AssociationByListeDirecte.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationCSVColonne FindAssociationByElementCSV(FrameworkElement Element)
        {
            return AssociationManager.AssociationByCSVColonne.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationElement FindAssociationByElementNameLien(FrameworkElement Element)
        {
            return AssociationElements.FirstOrDefault(a => a.ElementEsclave == Element);
        }
        /// <summary>
        /// Unlike the other link lookups, this one matches the parent side of the link.
        /// </summary>
        public static List<AssociationElement> FindAssociationByElementNameLienList(FrameworkElement Element)
        {
            return AssociationElements
                .Where(a => a.ElementParent == Element && a.IdVariable >= 1)
                .OrderBy(a => a.IdVariable)
                .ToList();
        }
        /// <summary>
        /// Returns the first link that names the element as parent, whatever its IdVariable.
        /// </summary>
        public static AssociationElement FindAssociationByElementParentName(FrameworkElement Element)
        {
            return AssociationElements.FirstOrDefault(a => a.ElementParent == Element);
        }
        public static AssociationRS232 FindAssociationByElementNameRS232(FrameworkElement Element)
        {
            return AssociationManager.AssociationsByRS232.FirstOrDefault(a => a.Element == Element);
        }
        public static AssociationRS232 FindAssociationByElementNameRS232(FrameworkElement Element, int id)
        {
            return AssociationManager.AssociationsByRS232.FirstOrDefault(a => a.Element == Element && a.idMultiVariable == id);
        }
        /// <summary>
        /// Sorting by Emplacement gives the order in which the refresh and print paths join the
        /// parts.
        /// </summary>
        public static List<MultiVariable> FindAllAssociationsByElementName(FrameworkElement Element)
        {
            return MultiVariables.Where(a => a.Element == Element).OrderBy(v => v.Emplacement).ToList();
        }
        /// <summary>
        /// Returns the element's first slot in list order, not the lowest Emplacement.
        /// </summary>
        public static MultiVariable FindAssociationByMultiVariable(FrameworkElement Element)
        {
            return MultiVariables.FirstOrDefault(a => a.Element == Element);
        }
        public static List<AssociationManager.MultiVariable> FindAssociationsByMultiVariable(FrameworkElement Element)
        {
            // Entries with an IdVariable below 1 are excluded, so they are never copied by
            // GetAjouterAssociationDepuisExistant.
            return MultiVariables.Where(a => a.Element == Element && a.IdVariable >= 1).OrderBy(a => a.IdVariable).ToList();
        }
        public static int GetNextIdVariable()
        {
            // A null list is treated like an empty one, so numbering starts at 1.
            if (MultiVariables == null || !MultiVariables.Any())
                return 1;

            // Returns one more than the highest IdVariable across all elements, not only the next
            // free number. Example: ids 1, 2 and 5 give 6.
            return MultiVariables.Max(a => a.IdVariable) + 1;
        }
        /// <summary>
        /// Matches on Emplacement, not IdVariable. The two are equal for slots made by
        /// updateMultiVariable.
        /// </summary>
        public static MultiVariable FindAssociationByMultiVariable(FrameworkElement Element, int emplacement)
        {
            return MultiVariables.FirstOrDefault(a => a.Element == Element && a.Emplacement == emplacement);
        }
        /// <summary>
        /// Removes every slot of this exact control but leaves its per-type associations in place.
        /// </summary>
        public static void RemoveAllMultiVariablesByName(FrameworkElement Element)
        {
            MultiVariables.RemoveAll(a => a.Element == Element);
        }

        /// <summary>
        /// Builds the text of one element for a given print index without changing any stored
        /// state, so it can be called for every index of a job. The parts are joined in Emplacement
        /// order.
        /// </summary>
        public static string ObtenirValeurCalculeePourIndex(
            FrameworkElement element,
            int indexImpression,
            CsvVariableProvider lecteurCsv)
        {
            // Only the branch without variables goes through the dispatcher. The lists and
            // association objects below are read directly on the calling thread.
            var multiVars = FindAllAssociationsByElementName(element);
            // With no variables, the element's current content is returned as it is. That content
            // is read on the element's dispatcher because this method can run outside the UI
            // thread.
            if (multiVars == null || multiVars.Count == 0)
                return element.Dispatcher.Invoke(() =>
                {
                    // Méthode classique : on renvoie le texte actuel de l'élément sans gérer les variables multiples
                    if (element is TextBox tb) return tb.Text;
                    if (element is Image img)
                    {
                        // Codes and RFID are looked up by name here, and a code wins when both
                        // exist, while the snapshot keeps the RFID content in that case.
                        var findCode = ElvoLio.UI.Controles.Elements.AssociationManagerCode.FindAssociationByCode(img.Name);
                        if (findCode != null) return findCode.Contenu;

                        var findRfid = AssociationManagerRfid.FindAssociationByRfid(img.Name);
                        if (findRfid != null) return findRfid.Contenu;
                    }
                    return "";
                });

            var newTexte = new StringBuilder();

            foreach (var asso in multiVars)
            {
                switch (asso.TypeVariable)
                {
                    case "Numéro":
                        // Nothing here is written back to the counter, so the same index always
                        // gives the same text.
                        var numero = FindAssociationByElementNameNumero(element, asso.IdVariable);
                        if (numero != null)
                        {
                            // Each print index advances the counter once per Repetition prints; a
                            // Repetition of zero or less counts as 1. Example: ValeurActuelle 10,
                            // Increment 5, Repetition 3, index 7 gives 7 / 3 = 2 and a value of 10
                            // + 2 * 5 = 20.
                            int repetition = indexImpression / (numero.Repetition > 0 ? numero.Repetition : 1);

                            int valeurBase = numero.ValeurActuelle + (repetition * numero.Increment);

                            // A positive Limite caps the value instead of wrapping it, so every
                            // print past the limit shows the limit itself. A Limite of zero or
                            // less means no cap.
                            if (numero.Limite > 0 && valeurBase > numero.Limite)
                                valeurBase = numero.Limite;

                            string valeurStr = valeurBase.ToString();
                            // Padding only adds zeros up to NombreDeZero and never truncates.
                            // Example: 42 with NombreDeZero 5 gives "00042", and 123456 stays
                            // "123456".
                            if (numero.NombreDeZero > valeurStr.Length)
                                valeurStr = valeurStr.PadLeft(numero.NombreDeZero, '0');

                            newTexte.Append(valeurStr);
                        }
                        break;

                    case "Série":
                        var serie = FindAssociationByElementNameSerie(element, asso.IdVariable);
                        // With no loaded reader the series contributes nothing to the printed
                        // text, unlike the on-screen version, which shows a placeholder.
                        if (serie != null && lecteurCsv != null && lecteurCsv.FichierCharge)
                        {
                            // On lit la ligne correspondante à l'index d'impression
                            int ligneCible = serie.ValeurCourante + (indexImpression * serie.Incrementation);
                            newTexte.Append(lecteurCsv.ObtenirValeurLigne(ligneCible, serie.Colonne));
                        }
                        break;

                    case "Lien":
                        var lien = FindAssociationByElementNameLien(element, asso.IdVariable);
                        // The parent is computed for the same index, so a linked counter shows the
                        // value it would print on that label rather than its screen value.
                        if (lien != null && lien.ElementParent != null)
                        {
                            // Appel récursif pour résoudre la valeur de l'élément parent avec le bon index
                            newTexte.Append(ObtenirValeurCalculeePourIndex(lien.ElementParent, indexImpression, lecteurCsv) ?? "");
                        }
                        break;

                    case "Date":
                        var dateF = FindAssociationByElementNameDateVariable(element, asso.IdVariable);
                        if (dateF != null)
                        {
                            DateTime dateBase = DateTime.Now;

                            if (dateF.DateAutomatique == true)
                            {
                                dateBase = DateTime.Now;
                            }
                            else
                            {
                                // As on screen: the linked date text first, then ChoixDate.
                                if (dateF.TextDateLien != null)
                                {
                                    var assoDate = AssociationDate.FindAssociation(dateF.TextDateLien);
                                    if (assoDate != null)
                                        dateBase = assoDate.DateSave;
                                }
                                else if (!string.IsNullOrEmpty(dateF.ChoixDate))
                                {
                                    // A ChoixDate that does not parse keeps today's date here.
                                    if (DateTime.TryParse(dateF.ChoixDate, out var dateManuelle))
                                        dateBase = dateManuelle;
                                }
                            }

                            int nbJours = 0;
                            // NombreJours is parsed on every call and NombreFinalDeJours is not
                            // used, so a null or non-numeric value adds 0 days.
                            if (int.TryParse(dateF.NombreJours, out int snj))
                                nbJours = snj;

                            dateBase = dateBase.AddDays(nbJours);
                            // Same formats as on screen, including the three special ones.
                            string fmt = string.IsNullOrEmpty(dateF.FormatDate) ? "dd/MM/yyyy" : dateF.FormatDate;
                            newTexte.Append(fmt switch
                            {
                                "WEEK_NUMBER" => System.Globalization.ISOWeek.GetWeekOfYear(dateBase).ToString("00"),
                                "DAY_YEARS" => dateBase.DayOfYear.ToString("000"),
                                "DAY_WEEK" => (dateBase.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dateBase.DayOfWeek).ToString(),
                                _ => dateBase.ToString(fmt)
                            });
                        }
                        break;

                    case "RS232":
                        var rs = FindAssociationByElementNameRS232(element, asso.IdVariable);
                        if (rs != null) newTexte.Append(rs.ValeurAfficher);
                        break;

                    case "Ethernet":
                        var eth = FindAssociationByElementNameEthernet(element, asso.IdVariable);
                        if (eth != null) newTexte.Append(eth.ValeurAfficher);
                        break;

                    case "Liste CSV":
                        var csv = FindAssociationByElementCSV(element, asso.IdVariable);
                        // Here only null falls back to the column label; an empty ValeurAfficher
                        // is printed as empty, while the on-screen path treats empty like null.
                        if (csv != null) newTexte.Append(csv.ValeurAfficher ?? $"Col {csv.ColonneCSV}");
                        break;

                    case "Liste directe":
                        var dir = FindAssociationByElementNameDirecte(element, asso.IdVariable);
                        // A null value falls back to the list text, while an empty value prints
                        // empty.
                        if (dir != null) newTexte.Append(dir.ValeurAfficher ?? dir.ListeDirecte);
                        break;

                    case "Scan":
                        var scan = FindAssociationByElementNameScan(element, asso.IdVariable);
                        // The stored scan is printed as it is, and a null or empty value adds
                        // nothing. The waiting label appears only on screen.
                        if (scan != null) newTexte.Append(scan.Valeur);
                        break;

                    case "Fixe":
                        var fixe = FindAssociationByElementNameFixe(element, asso.IdVariable);
                        if (fixe != null) newTexte.Append(fixe.Text);
                        break;
                }
            }

            return newTexte.ToString();
        }

        /// <summary>
        /// Writes the saved date into the TextBox using its stored format. When the weekend alert
        /// is enabled, a Saturday or Sunday shows a warning first, but the date is still written.
        /// </summary>
        public static void mettreAJourDate(TextBox text)
        {
            // A TextBox without a date association is left unchanged.
            var assDate = AssociationDate.FindAssociation(text);
            if (assDate == null) return;

            var dSave = assDate.DateSave;
            var chaine = dSave.ToString(assDate.DateFormat);

            // The alert setting is read from the current configuration on each call, so changing
            // it takes effect on the next update.
            if (AppConfig.Current.Alerte.dateWeekend)
            {
                if (dSave.DayOfWeek == DayOfWeek.Saturday || dSave.DayOfWeek == DayOfWeek.Sunday)
                {
                    W_MessageBox.AfficherMessageBox(_lang.GetFromPage("MessageBox", "titre_3"), _lang.GetFromPage("Message_Info_Main", "17"), "attention", null, false, false, "", 20);
                }
            }

            text.Text = chaine;
        }

        /// <summary>
        /// Resets every counter to Depart and every series to its saved starting line as one
        /// undoable action. The previous values are captured before the action so that undo can
        /// restore them exactly.
        /// </summary>
        public static async Task ReinitialiserVariablesIncrementalesAsync()
        {
            // The method returns only when both the counter list and the series list are empty.
            if (AssociationManager.AssociationsByNumero == null || AssociationManager.AssociationsByNumero.Count == 0)
            {
                if (AssociationManager.AssociationsBySerie == null || AssociationManager.AssociationsBySerie.Count == 0)
                    return;
            }

            // On sauvegarde l'état actuel pour réussir à l'annuler au clic sur "Retour"
            var etatAvantNumero = AssociationManager.AssociationsByNumero.Select(n => (n, n.ValeurActuelle, n.RepetitionEnCours)).ToList();
            // The tuples keep object references together with their old values, so undo writes
            // back into those same objects. Entries added after this point are not captured and
            // keep their values on undo.
            var etatAvantSerie = AssociationManager.AssociationsBySerie.Select(s => (s, s.ValeurCourante)).ToList();

            // The first delegate performs the reset and the second undoes it, and both are handed
            // to ExecuteAction together with the action's label.
            Controle_Z_Y.Instance.ExecuteAction(
                async () =>
                {
                    HashSet<FrameworkElement> elementsARafraichir = new();
                    foreach (var numero in AssociationManager.AssociationsByNumero)
                    {
                        // Example: Depart 1 and ValeurActuelle 57 give 1 after the reset.
                        numero.ValeurActuelle = numero.Depart;
                        numero.RepetitionEnCours = 1;
                        // The HashSet gathers elements so that one holding several counters or
                        // series is refreshed only once.
                        if (numero.Element != null) elementsARafraichir.Add(numero.Element);
                    }
                    foreach (var serie in AssociationManager.AssociationsBySerie)
                    {
                        serie.ValeurCourante = serie.ValeurDeDepartEnregistrer;
                        if (serie.Element != null) elementsARafraichir.Add(serie.Element);
                    }

                    // Each refresh starts a fresh visited set, so an element linked to several
                    // reset elements can be rebuilt more than once.
                    foreach (var el in elementsARafraichir)
                    {
                        await AssociationManager.getMettreAJourVariable(el);
                    }
                },
                async () =>
                {
                    HashSet<FrameworkElement> elementsARafraichir = new();

                    // Undo restores only the captured fields. Depart and the series' saved start
                    // line are left alone because the reset never changes them.
                    foreach (var t in etatAvantNumero)
                    {
                        t.n.ValeurActuelle = t.ValeurActuelle;
                        t.n.RepetitionEnCours = t.RepetitionEnCours;
                        if (t.n.Element != null) elementsARafraichir.Add(t.n.Element);
                    }
                    foreach (var t in etatAvantSerie)
                    {
                        t.s.ValeurCourante = t.ValeurCourante;
                        if (t.s.Element != null) elementsARafraichir.Add(t.s.Element);
                    }

                    foreach (var el in elementsARafraichir)
                    {
                        await AssociationManager.getMettreAJourVariable(el);
                    }
                },
                "Réinitialisation des variables incrémentales"
            );
        }
    }
}
