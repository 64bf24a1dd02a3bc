/*
 * Shows one themed popup window for notifications, yes/no questions, text or password input, file
 * picking from a folder, update offers and a progress overlay. The static entry points create or
 * reuse a window on the UI thread, set up its panels, labels, theme colours and typeInfo through
 * getEtatMessage or setEtatMiseAJour, then show it. The button and key handlers turn typeInfo and
 * the inputs into ReturnValue, and the awaitable entry points complete their task with that value
 * once the window closes. Full-screen modes block closing with PreventClose, so the code's own
 * closes go through getFermerPage, which fades the window out and adds PreventCloseOK first.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ElvoLio.Controleur.Indispensable;

namespace ElvoLio.UI.Pages;

public partial class W_MessageBox : Window
{
    /// <summary>
    /// Selects what bt_Ok_Click returns: "ouiounon", "copies", "scan", "password" or "fichiers".
    /// Cases that don't assign it keep the value it already had. When it is null, the switch in
    /// bt_Ok_Click falls to default and returns "ok".
    /// </summary>
    private string typeInfo;
    /// <summary>
    /// Target percentage shown by the progress overlay. It is reset to 0 together with
    /// oldPourcentage when a window enters the "chargement" state.
    /// </summary>
    private int _progressValue;
    /// <summary>
    /// Percentage currently displayed. ModifierValeurPopup raises it one step at a time toward the
    /// requested value and never lowers it.
    /// </summary>
    private int oldPourcentage = 0;
    /// <summary>
    /// Shared by every instance. Each window adds Traduction to its LanguageChanged handlers in the
    /// constructor and removes it in OnClosed.
    /// </summary>
    private static LanguageManager _lang = new LanguageManager();

    // Token pour annuler la fermeture auto si besoin
    private CancellationTokenSource _cts;

    /// <summary>
    /// Read by the awaitable entry points when the window closes. The parameterless constructor
    /// leaves it null, which those entry points turn into "fermer" if no button or Enter key set
    /// it.
    /// </summary>
    public string ReturnValue { get; set; }

    // Décalage depuis le bord droit de l'écran
    public double RightOffset { get; set; } = 20;

    /// <summary>
    /// Used by the static entry points, which set the owner, the state and the title themselves
    /// after construction.
    /// </summary>
    public W_MessageBox()
    {
        InitializeComponent();
        
        // Subscribing before the first Traduction call means later language switches relabel this
        // window too.
        _lang.LanguageChanged += Traduction;
        Traduction();
    }

    /// <summary>
    /// Builds and configures the window in a single step. Owner is set before getEtatMessage runs,
    /// so the state setup sees the final placement choice.
    /// </summary>
    public W_MessageBox(string titre, string message, string type, bool resterActif, bool choixAfaire, string messageCritique, System.Windows.Window page = null)
    {
        ReturnValue = ""; // Initialisation

        InitializeComponent();

        _lang.LanguageChanged += Traduction;
        Traduction();

        // Même règle que AfficherMessageBox : la fenêtre appelante devient propriétaire si elle est visible.
        if (page != null && page.IsVisible) Owner = page;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        getEtatMessage(type, resterActif, choixAfaire, message, messageCritique);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Removing the handler is needed because the static manager outlives the window. Without
        // it, the manager would keep a reference to the closed window and keep calling Traduction
        // on it.
        _lang.LanguageChanged -= Traduction;
        base.OnClosed(e);
    }

    /// <summary>
    /// Sets the default button labels and the update section headings. A language change calls it
    /// again, which puts bt_Ok and bt_Fermer back to these generic labels even when a state had set
    /// its own.
    /// </summary>
    private void Traduction()
    {
        bt_Fermer.Content = _lang.GetFromPage("MessageBox", "bt_4");
        bt_Ok.Content = _lang.GetFromPage("MessageBox", "bt_1");
        txt_NouvTitre.Text = _lang.GetFromPage("MessageBox", "maj_nouveautes") ?? "Nouveautés";
        txt_AmelTitre.Text = _lang.GetFromPage("MessageBox", "maj_ameliorations") ?? "Améliorations";
        txt_CorrTitre.Text = _lang.GetFromPage("MessageBox", "maj_corrections") ?? "Corrections";
        run_LienMaj.Text = _lang.GetFromPage("MessageBox", "tb_LienMaj");
    }

    /// <summary>
    /// Docks non-maximized popups at the bottom-right of the work area and fades them in.
    /// Full-screen modes are maximized by getPleinEcran, so they skip the positioning.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (this.WindowState != WindowState.Maximized)
        {
            // 1. Valeur brute par défaut (on prend la variable que l'utilisateur peut surcharger)
            var rightOffset = this.RightOffset; // Valeur de base = 20
            
            // 2. VÉRIFICATION DU PANEL DE DROITE (Modification)
            var mainWindow = Application.Current.MainWindow as W_Principal;
            // Widens the right margin while the main window's side panel is shown, so the popup
            // doesn't cover it.
            if (mainWindow != null && mainWindow.br_Modificaiton != null && mainWindow.br_Modificaiton.Visibility == Visibility.Visible)
            {
                // Si le panel est ouvert à 0, il est à son point d'arrivée (X = 0)
                var translate = mainWindow.br_Modificaiton.RenderTransform as System.Windows.Media.TranslateTransform;
                // A panel without a TranslateTransform, or one translated less than 290 px to the
                // right, counts as open. For example, X = 150 while it slides in gives a 300 px
                // offset.
                if (translate == null || translate.X < 290)
                {
                    rightOffset = 300; // Marge de sécurité (Panel 280px + 20px de marge)
                }
            }
        
            var workArea = SystemParameters.WorkArea;
            // Example: a 1920 px wide work area, a 400 px wide window and the default offset of 20
            // give Left = 1500. Top keeps a fixed 40 px gap above the bottom of the work area.
            this.Left = workArea.Width - this.ActualWidth - rightOffset;
            this.Top = workArea.Height - this.ActualHeight - 40;
        }

        // With FillBehavior.Stop, Opacity goes back to its own value after 0.2 s instead of
        // staying held by the animation.
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromSeconds(0.2),
            FillBehavior = FillBehavior.Stop
        };
        this.BeginAnimation(OpacityProperty, anim);
    }
    
    private int delaiFermetureAutoMs = 6000; // Durée par défaut en ms

    /// <summary>
    /// Affiche un message d'information.
    /// </summary>
    public static void AfficherMessageBox(
        string titre, 
        string message, 
        string type = "info", 
        System.Windows.Window page = null, 
        bool resterActif = false, 
        bool choixAfaire = false, 
        string messageCritique = "", 
        double right = 20)
    {
        // A null page falls back to the main window, which then becomes the owner if it is
        // visible.
        if (page == null) page = Application.Current.MainWindow;
        // The work is wrapped in a delegate so it can run directly on the UI thread or be
        // marshalled there, since it touches WPF windows.
        Action afficher = () =>
        {
            // Vérifie si une MessageBox avec le même titre existe déjà
            var existingPopup = Application.Current.Windows.OfType<W_MessageBox>()
                .FirstOrDefault(w => w.tb_Titre.Text == titre);

            // At most one popup per title is created here. A repeat call with the same title
            // reconfigures the existing window in place, and that getEtatMessage call also cancels
            // its pending auto-close.
            if (existingPopup != null)
            {
                existingPopup.RightOffset = right;
                existingPopup.getEtatMessage(type, resterActif, choixAfaire, message, messageCritique);
                // The title is written after getEtatMessage because each state writes its own
                // default title. It is also the key that later lookups by title match on.
                existingPopup.tb_Titre.Text = titre;
                return;
            }

            W_MessageBox newPopup = new W_MessageBox();
            
            newPopup.RightOffset = right;
            
            if (page != null && page.IsVisible)
                newPopup.Owner = page;
            else
                newPopup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                
            newPopup.getEtatMessage(type, resterActif, choixAfaire, message, messageCritique);
            newPopup.tb_Titre.Text = titre;
            newPopup.Show();
        };

        // Already on the UI thread: run the delegate now, because Dispatcher.Invoke from this
        // thread would not be needed.
        if (Application.Current.Dispatcher.CheckAccess())
        {
            afficher();
            return;
        }
        // Invoke is synchronous, so the calling thread waits until the popup is shown or updated.
        Application.Current.Dispatcher.Invoke(afficher);
    }

    /// <summary>
    /// Affiche un message qui necessite une réponse.
    /// </summary>
    public static Task<string> DemanderChoixAsync(
        string titre,
        string message,
        string type,
        string patchNotes = "")
    {
        // The returned task stays pending until the window's Closed event fires. No timeout and no
        // cancellation are applied.
        var tcs = new TaskCompletionSource<string>();

        // Window creation happens on the UI thread, and the caller's thread is blocked until Show
        // has run.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var msgBox = new W_MessageBox();

            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                msgBox.Owner = Application.Current.MainWindow;
            else
                msgBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Asking for a choice forces a full-screen, topmost dialog with no auto-close.
            // patchNotes is passed as messageCritique, which getEtatMessage reads only in the
            // "fichiers" state, as the folder to list.
            msgBox.getEtatMessage(type, resterOuvert: true, choixAfaire: true, message, patchNotes);
            msgBox.tb_Titre.Text = titre;

            // Closing without a button click leaves ReturnValue null, which becomes "fermer".
            // bt_Fermer gives "non" or "fermer", and bt_Ok gives "oui" for "ouiounon" types or the
            // entered value for the input types.
            msgBox.Closed += (s, e) => tcs.SetResult(msgBox.ReturnValue ?? "fermer");

            msgBox.Show();
        });

        return tcs.Task;
    }

    /// <summary>
    /// Propose une mise à jour avec ses notes de version et attend la réponse.
    /// </summary>
    public static Task<string> DemanderChoixMajAsync(
        string titre,
        string message,
        string txtNouv,
        string txtAmel,
        string txtCorr,
        string urlMaj = "")
    {
        // Completes with "oui" from bt_Ok, "non" from bt_Fermer, or "fermer" if the window closes
        // another way, because setEtatMiseAJour sets typeInfo to "ouiounon".
        var tcs = new TaskCompletionSource<string>();

        Application.Current.Dispatcher.Invoke(() =>
        {
            var msgBox = new W_MessageBox();

            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                msgBox.Owner = Application.Current.MainWindow;
            else
                msgBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            msgBox.setEtatMiseAJour(message, txtNouv, txtAmel, txtCorr);
            msgBox.tb_Titre.Text = titre;

            // The update link is shown only when a URL is given. LienMaj_Click opens _urlMaj.
            if (!string.IsNullOrEmpty(urlMaj))
            {
                msgBox._urlMaj = urlMaj;
                msgBox.tb_LienMaj.Visibility = Visibility.Visible;
            }

            msgBox.Closed += (s, e) => tcs.SetResult(msgBox.ReturnValue ?? "fermer");

            msgBox.Show();
        });

        return tcs.Task;
    }

    /// <summary>
    /// Updates a progress popup found by its title; if no window has that title, nothing happens.
    /// The step text, the warning styling and the link are touched only when texteEtape is
    /// non-empty. The percentage is always forwarded to ModifierValeurPopup.
    /// </summary>
    public static async Task MettreAJourChargement(string titre, int pourcentage, string texteEtape = "", string urlMaj = "", bool modeAttention = false)
    {
        var messageBoxExistante = Application.Current.Windows.OfType<W_MessageBox>()
            .FirstOrDefault(w => w.tb_Titre.Text == titre);

        if (messageBoxExistante != null)
        {
            if (!string.IsNullOrEmpty(texteEtape))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    messageBoxExistante.tb_Information.Text = texteEtape;

                    // Warning mode shows the icon bubble with the warning glyph and colours.
                    // Normal mode hides the bubble again, so successive calls can switch between
                    // the two.
                    if (modeAttention)
                    {
                        messageBoxExistante.getModifierBulleInfo("\uE002", "Banner_Warning_Bg", "Video_Overlay_Bg");
                        messageBoxExistante.br_Icon.Visibility = Visibility.Visible;
                        // Texte en orange pour attirer l'œil
                        messageBoxExistante.tb_Information.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Banner_Warning_Bg");
                    }
                    else
                    {
                        messageBoxExistante.br_Icon.Visibility = Visibility.Collapsed;
                        // Texte normal
                        messageBoxExistante.tb_Information.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextTertiary");
                    }

                    if (!string.IsNullOrEmpty(urlMaj))
                    {
                        messageBoxExistante._urlMaj = urlMaj;
                        messageBoxExistante.tb_LienMaj.Visibility = Visibility.Visible;
                    }
                });
            }

            // Awaiting this means the caller resumes only after the bar has been stepped up to the
            // value. At 100 or more, it also waits through the success display and the close.
            await messageBoxExistante.ModifierValeurPopup(pourcentage);
        }
    }
    
    /// <summary>
    /// Empty means no link. Set by DemanderChoixMajAsync or MettreAJourChargement, and read by
    /// LienMaj_Click.
    /// </summary>
    private string _urlMaj = "";

    /// <summary>
    /// Configures the update-offer layout directly instead of going through getEtatMessage, so no
    /// auto-close timer is started.
    /// </summary>
    public void setEtatMiseAJour(string message, string txtNouv, string txtAmel, string txtCorr)
    {
        this.tb_Titre.Text = _lang.GetFromPage("MessageBox", "titre_maj") ?? "Mise à jour disponible";
        this.Title = _lang.GetFromPage("MessageBox", "titre_maj") ?? "Mise à jour";
        this.tb_Information.Text = message;
        
        // Affichage des notes de version
        this.br_InfoPlus.Visibility = Visibility.Visible;
        // The patch-notes panel takes the place of lb_Contenu. getEtatMessage swaps the two back
        // for any later state.
        this.lb_Contenu.Visibility = Visibility.Collapsed;
        this.sp_PatchNotes.Visibility = Visibility.Visible;

        // Sections rassemblées dynamiquement
        if (!string.IsNullOrEmpty(txtNouv)) 
        { 
            this.tb_Nouveautes.Text = txtNouv; 
            this.sp_Nouveautes.Visibility = Visibility.Visible; 
        }
        else this.sp_Nouveautes.Visibility = Visibility.Collapsed;

        if (!string.IsNullOrEmpty(txtAmel)) 
        { 
            this.tb_Ameliorations.Text = txtAmel; 
            this.sp_Ameliorations.Visibility = Visibility.Visible; 
        }
        else this.sp_Ameliorations.Visibility = Visibility.Collapsed;

        if (!string.IsNullOrEmpty(txtCorr)) 
        { 
            this.tb_Corrections.Text = txtCorr; 
            this.sp_Corrections.Visibility = Visibility.Visible; 
        }
        else this.sp_Corrections.Visibility = Visibility.Collapsed;

        // Must come before the bt_Ok background at the end, because this helper also paints bt_Ok
        // with the bubble background key.
        getModifierBulleInfo("\uE2C4", "Couleur_Bleu_Clair", "Video_Overlay_Bg");

        // Libellés des boutons retranscrits
        this.bt_Ok.Content = _lang.GetFromPage("MessageBox", "bt_maj_ok") ?? "Mettre à jour";
        this.bt_Fermer.Content = _lang.GetFromPage("MessageBox", "bt_maj_tard") ?? "Plus tard";
        this.typeInfo = "ouiounon"; // Autorise le retour de "oui" ou "non"
        
        this.bt_Ok.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Popup_Progress_Fill");
        
        // Makes the offer a full-screen overlay that can only be closed through the buttons.
        getPleinEcran();
    }

    /// <summary>
    /// Affiche un message en prenant en compte les ressources du theme.
    /// </summary>
    /// <param name="etat"></param>
    /// <param name="resterOuvert"></param>
    /// <param name="choixAfaire"></param>
    /// <param name="message"></param>
    /// <param name="messageCritique"></param>
    public async void getEtatMessage(string etat, bool resterOuvert, bool choixAfaire, string message, string messageCritique)
    {
        // Cancels the previous message's auto-close delay, if any, before this message sets up its
        // own.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        
        // These states and any choice prompt need the user's input, so the window takes focus and
        // stays above other windows. Plain messages appear without taking activation.
        bool isSpecialGuiDialog = choixAfaire || etat == "chargement" || etat == "copies" || 
                                  etat == "scan" || etat == "password" || etat == "fichiers" || 
                                  etat == "redemarrer";

        this.ShowActivated = isSpecialGuiDialog;
        this.Topmost = isSpecialGuiDialog;

        tb_Information.Text = message;
        
        // Masquer la liste des nouveautés si on repasse en mode notification normale
        this.sp_PatchNotes.Visibility = Visibility.Collapsed;
        this.lb_Contenu.Visibility = Visibility.Visible;
        
        // Every input panel is hidden and every input is cleared first, so a reused window never
        // shows leftovers from its previous state.
        this.sp_Copies.Visibility = Visibility.Collapsed;
        this.sp_Scan.Visibility = Visibility.Collapsed;
        this.sp_Password.Visibility = Visibility.Collapsed;
        this.sp_Fichiers.Visibility = Visibility.Collapsed;
        this.liste_Fichiers.Items.Clear();

        this.txt_Copies.Clear();
        this.txt_Scan.Clear();
        this.txt_Password.Clear();

        switch (etat)
        {
            case "info":
            // Unknown state strings end up here and are shown as a plain info message.
            default:
                this.Title = _lang.GetFromPage("MessageBox", "titre_1") ?? "";
                this.tb_Titre.Text = _lang.GetFromPage("MessageBox", "titre_1") ?? "";
                getModifierBulleInfo("\uF59B", "Bulle_Info_Icon", "Bulle_Info_Back");
                break;

            case "attention":
                this.lb_Icon.FontSize = 30;
                this.tb_Titre.Text = _lang.GetFromPage("Info_Generique", "attention") ?? "";
                this.Title = _lang.GetFromPage("Info_Generique", "attention") ?? "";
                this.bt_Ok.Content = _lang.GetFromPage("Info_Generique", "continuer") ?? "";
                getModifierBulleInfo("\uE002", "Bulle_Attention_Icon", "Bulle_Attention_Back");
                break;

            case "succes":
                this.tb_Titre.Text = _lang.GetFromPage("Info_Generique", "succes") ?? "";
                this.Title = _lang.GetFromPage("Info_Generique", "succes") ?? "";
                this.bt_Ok.Content = _lang.GetFromPage("Info_Generique", "terminer") ?? "";
                getModifierBulleInfo("\uE5CA", "Bulle_Succes_Icon", "Bulle_Succes_Back");
                break;

            case "chargement":
                this.tb_Titre.Text = _lang.GetFromPage("Info_Generique", "traitement") ?? "";
                this.Title = _lang.GetFromPage("Info_Generique", "traitement") ?? "";
                // The progress overlay stays open and hides the buttons. Closing happens through
                // ModifierValeurPopup, either at 100% or with a negative value.
                resterOuvert = true;
                getPleinEcran();
                this.br_Icon.Visibility = Visibility.Collapsed;
                this.st_Button.Visibility = Visibility.Collapsed;
                this.br_Sep.Visibility = Visibility.Collapsed;
                this.stack_ProgressPopUp.Visibility = Visibility.Visible;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.oldPourcentage = 0;
                    this._progressValue = 0;
                    // Setting the bar to Minimum first and then to 0 resets it even if Minimum is
                    // not 0.
                    progressBar.Value = progressBar.Minimum;
                    progressBar.Value = this._progressValue;
                    label_pourcentage.Content = $"{this._progressValue}%";
                });
                break;

            case "erreur":
                this.Title = _lang.GetFromPage("Erreur_Generique", "err") ?? "";
                this.bt_Ok.Content = _lang.GetFromPage("Info_Generique", "continuer") ?? "";
                getModifierBulleInfo("\uF22F", "Bulle_Erreur_Icon", "Bulle_Erreur_Back");
                break;

            case "inconnue":
            case "critique":
                // Replaces the caller's message with a generic "error occurred, retry" text. The
                // given message is not shown in this state.
                this.tb_Titre.Text = _lang.GetFromPage("Erreur_Generique", "err_critique") ?? "";
                this.bt_Ok.Content = _lang.GetFromPage("Info_Generique", "continuer") ?? "";
                this.Title = _lang.GetFromPage("Erreur_Generique", "err_critique") ?? "";
                this.br_InfoPlus.Visibility = Visibility.Visible;
                this.tb_Information.Text = _lang.GetFromPage("Erreur_Generique", "err_produite_retry") ?? "";
                getModifierBulleInfo("\uE160", "Bulle_Erreur_Icon", "Bulle_Erreur_Back");
                break;

            case "copies":
                this.tb_Titre.Text = _lang.GetFromPage("Copies", "nb_Copie_titre");
                this.Title = _lang.GetFromPage("Copies", "titre_Page");
                this.typeInfo = "copies";
                resterOuvert = true;
                this.sp_Copies.Visibility = Visibility.Visible;
                getModifierBulleInfo("\uE14D", "Bulle_Copies_Icon", "Bulle_Copies_Back");
                // Queues the focus call on the dispatcher and resumes after it has run. Because
                // this is the first await, the method returns to its caller here, and the code
                // below the switch runs later.
                await Application.Current.Dispatcher.InvokeAsync(() => this.txt_Copies.Focus());
                break;

            case "scan":
                this.tb_Titre.Text = _lang.GetFromPage("Copies", "titre_Scan");
                this.Title = _lang.GetFromPage("Copies", "scan_titre");
                this.typeInfo = "scan";
                resterOuvert = true;
                this.sp_Scan.Visibility = Visibility.Visible;
                getModifierBulleInfo("\uF85C", "Bulle_Scan_Icon", "Bulle_Scan_Back");
                await Application.Current.Dispatcher.InvokeAsync(() => this.txt_Scan.Focus());
                break;

            case "password":
                this.tb_Titre.Text = _lang.GetFromPage("Copies", "titre_Motdepasse");
                this.Title = _lang.GetFromPage("Copies", "titre_Motdepasse");
                this.typeInfo = "password";
                resterOuvert = true;
                
                // ACTIVER LA ZONE DE MOT DE PASSE
                this.sp_Password.Visibility = Visibility.Visible; 
                
                getModifierBulleInfo("\uE897", "Bulle_Mdp_Icon", "Bulle_Mdp_Back");
                // Focus sur le champ mot de passe
                await Application.Current.Dispatcher.InvokeAsync(() => this.txt_Password.Focus());
                break;

            case "fichiers":
                this.tb_Titre.Text = _lang.GetFromPage("Info_Generique", "ouvrir_Fichiers") ?? "Ouvrir un fichier";
                this.Title = "Ouvrir un fichier";
                this.typeInfo = "fichiers";
                resterOuvert = true;
                
                this.sp_Fichiers.Visibility = Visibility.Visible;
                getModifierBulleInfo("\uE2C8", "Bulle_Fichier_Icon", "Bulle_Fichier_Back");

                // In this state, messageCritique is the folder path. Only files whose names end
                // exactly in ".tprint" or ".xprint" are listed, and the check is case-sensitive,
                // so "a.TPRINT" is skipped.
                string cheminMonitoring = messageCritique;
                if (System.IO.Directory.Exists(cheminMonitoring))
                {
                    var fichiers = System.IO.Directory.GetFiles(cheminMonitoring, "*.*")
                        .Where(s => s.EndsWith(".tprint") || s.EndsWith(".xprint"));
                    
                    foreach (string f in fichiers)
                    {
                        liste_Fichiers.Items.Add(System.IO.Path.GetFileName(f));
                    }
                    
                    // STOCKAGE TEMPORAIRE : On stocke le chemin du dossier pour le retourner complet plus tard
                    this.Tag = cheminMonitoring; 
                }
                else
                {
                    // A missing folder leaves the list empty and Tag unset. Confirming then
                    // requires a selection, so bt_Ok cannot close the window.
                    this.tb_Information.Text = _lang.GetFromPage("Erreur_Generique", "err_dossier");
                }
                this.br_InfoPlus.Visibility = Visibility.Collapsed;
                break;
            
            case "redemarrer":
                this.tb_Titre.Text = _lang.GetFromPage("MessageBox", "titre_maj_prete") ?? "Mise à jour prête !";
                this.Title = "Redémarrer";
                getModifierBulleInfo("\uE8BA", "Bulle_Redemarrer_Icon", "Bulle_Redemarrer_Back"); // Icône refresh
        
                this.bt_Ok.Content = _lang.GetFromPage("MessageBox", "bt_redemarrer") ?? "Redémarrer";
                this.bt_Fermer.Content = _lang.GetFromPage("MessageBox", "bt_maj_tard") ?? "Plus tard";
                this.bt_Ok.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Bulle_Redemarrer_Icon");
                this.typeInfo = "ouiounon";
                // Forcing the choice block sends this state through its generic branch below,
                // which relabels both buttons and switches to full screen again.
                choixAfaire = true; // Force l'affichage des boutons ouiounon
                resterOuvert = true;
                getPleinEcran();
                break;
        }
            
        // Sets the button labels for each input state. Any other state becomes a yes/no question
        // returning "oui" or "non". The dialog always goes full screen and stays open until a
        // button closes it.
        if (choixAfaire)
        {
            if (etat == "copies")
            {
                this.bt_Ok.Content = _lang.GetFromPage("Copies", "bt_Imprimer");
                this.bt_Fermer.Content = _lang.GetFromPage("Copies", "bt_Annuler");
            }
            else if (etat == "scan")
            {
                this.bt_Ok.Content = _lang.GetFromPage("Copies", "bt_Valider");
                this.bt_Fermer.Content = _lang.GetFromPage("Copies", "bt_Annuler");
            }
            else if (etat == "password")
            {
                this.bt_Ok.Content = _lang.GetFromPage("Copies", "bt_Deverouiller");
                this.bt_Fermer.Content = _lang.GetFromPage("Copies", "bt_Annuler");
            }
            else if (etat == "fichiers")
            {
                this.bt_Ok.Content = _lang.GetFromPage("Info_Generique", "ouvrir_Fichiers") ?? "Ouvrir";
                this.bt_Fermer.Content = _lang.GetFromPage("Copies", "bt_Annuler") ?? "Annuler";
            }
            else
            {
                this.bt_Ok.Content = _lang.GetFromPage("MessageBox", "bt_2") ?? "";
                this.bt_Fermer.Content = _lang.GetFromPage("MessageBox", "bt_3") ?? "";
                this.typeInfo = "ouiounon";
            }

            resterOuvert = true;
            
            getPleinEcran();
            
            // Set after the switch, so this overrides the bubble background that
            // getModifierBulleInfo gave bt_Ok.
            this.bt_Ok.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Popup_Progress_Fill");
        }
        
        // Only plain notifications auto-close, after delaiFermetureAutoMs (6000 ms by default).
        // Cancellation from a later call ends up in the empty catch.
        if (!resterOuvert)
        {
            try
            {
                await Task.Delay(delaiFermetureAutoMs, token);
                // Checked again after the delay in case cancellation arrived without making
                // Task.Delay throw.
                if (!token.IsCancellationRequested)
                    await getFermerPage();
            }
            catch (TaskCanceledException) { }
        }
    }
    
    // Modifie la progressbar (version asynchrone)
    public async Task ModifierValeurPopup(int progressValue)
{
    // A negative value closes the overlay at once without showing success. Swapping the Closing
    // handlers lets getFermerPage's Close go through.
    if (progressValue < 0)
    {
        Closing -= PreventClose;
        Closing += PreventCloseOK;
        await getFermerPage();
        return;
    }

    // Steps one percent every 10 ms. For example, going from 40 to 70 takes 30 steps, about 300
    // ms. A value at or below the current one changes nothing.
    while (oldPourcentage < progressValue)
    {
        oldPourcentage += 1;
        // Invoke keeps label and bar updates on the UI thread even when this method is resumed
        // elsewhere.
        Application.Current.Dispatcher.Invoke(() =>
        {
            label_pourcentage.Content = $"{oldPourcentage}%";
            progressBar.Value = oldPourcentage;
        });
        await Task.Delay(10);
    }

    // At 100 or more, the overlay turns into a success message. resterOuvert is true, so
    // getEtatMessage starts no 6 s timer, and the close comes from the 2 s delay below.
    if (progressValue >= 100)
    {
        Closing -= PreventClose;
        Closing += PreventCloseOK;
        br_Icon.Visibility = Visibility.Visible;
        stack_ProgressPopUp.Visibility = Visibility.Collapsed;
        getEtatMessage("succes", true, false, _lang.GetFromPage("Message_Info_Main", "2") ?? "Terminé", "");
        // Overwrites the text again without the "Terminé" fallback, so a missing translation
        // leaves it null here.
        this.tb_Information.Text = _lang.GetFromPage("Message_Info_Main", "2");

        await Task.Delay(2000);
        await getFermerPage();
    }
}
    
    // Helper pour modifier les couleurs dynamiquement au lieu des couleurs en dur
    private void getModifierBulleInfo(string texte, string keyCouleurIcon, string keyCouleurBackground)
    {
        bt_Ok.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, keyCouleurBackground);
        br_Icon.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, keyCouleurBackground);
        lb_Icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, keyCouleurIcon);
        lb_Icon.Content = texte;
    }

    /// <summary>
    /// Turns the popup into a borderless overlay that covers the whole work area with the
    /// Overlay_Dark background.
    /// </summary>
    private void getPleinEcran()
    {
        this.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Overlay_Dark");
        // The bounds are set while the window is in Normal state, and SizeToContent is switched to
        // Manual so content size doesn't override them before the window is maximized.
        this.WindowState = WindowState.Normal;
        this.Left = SystemParameters.WorkArea.Left;
        this.Top = SystemParameters.WorkArea.Top;
        this.Width = SystemParameters.WorkArea.Width;
        this.Height = SystemParameters.WorkArea.Height;
        this.SizeToContent = SizeToContent.Manual;
        this.WindowStyle = WindowStyle.None;
        this.ResizeMode = ResizeMode.NoResize;
        // From here on, any close attempt, such as Alt+F4, is cancelled until getFermerPage or
        // ModifierValeurPopup adds PreventCloseOK. Each call adds one more PreventClose
        // subscription.
        this.Closing += PreventClose;
        this.Topmost = true;
        this.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Fades out over 0.2 s and waits 300 ms so the fade finishes before the window closes.
    /// </summary>
    private async Task getFermerPage()
    {
        var anim = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = TimeSpan.FromSeconds(0.2),
            FillBehavior = FillBehavior.Stop
        };
        this.BeginAnimation(OpacityProperty, anim);
        
        this.Closing -= PreventClose;
        // Closing handlers run in subscription order, so this handler, added last, sets Cancel
        // back to false after any remaining PreventClose.
        this.Closing += PreventCloseOK; 

        await Task.Delay(300);
        this.Close(); 
    }
    
    /// <summary>
    /// Evènements Standards des messages
    /// </summary>

    private void PreventClose(object sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
    }
    private void PreventCloseOK(object sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = false;
    }

    /// <summary>
    /// With UseShellExecute, the URL is opened by the shell's default handler. An empty _urlMaj
    /// does nothing.
    /// </summary>
    private void LienMaj_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_urlMaj))
        {
            // Ouvre le lien via le navigateur par défaut
            Process.Start(new ProcessStartInfo { FileName = _urlMaj, UseShellExecute = true });
        }
    }
    
    /// <summary>
    /// Cancel answer: "non" for yes/no questions, including update offers. Every other type, or no
    /// type at all, gives "fermer".
    /// </summary>
    private async void bt_Fermer_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(this.typeInfo))
        {
            if (this.typeInfo.Contains("ouiounon"))
            {
                this.ReturnValue = "non";
            }
            else
            {
                this.ReturnValue = "fermer";
            }
        }
        else
        {
            this.ReturnValue = "fermer";
        }
        
        await getFermerPage();
    }
    
    /// <summary>
    /// Turns the current typeInfo into ReturnValue, then closes. Plain messages give "ok", yes/no
    /// questions give "oui", and the input types give the text, password or full file path that was
    /// entered or chosen.
    /// </summary>
    private async void bt_Ok_Click(object sender, RoutedEventArgs e)
    {
        switch (typeInfo)
        {
            case "info":
            case "attention":
            case "succes":
            case "erreur":
            case "inconnue":
            case "critique":
            default:
                ReturnValue = "ok";
                break;

            case "ouiounon":
                ReturnValue = "oui";
                break;

            case "copies":
                ReturnValue = txt_Copies.Text;
                break;
            
            case "scan":
                ReturnValue = txt_Scan.Text;
                break;
            
            case "password":
                ReturnValue = txt_Password.Password; // Lit le mot de passe saisi de façon sécurisée
                break;

            case "fichiers":
                // With no file selected, the method returns before getFermerPage and the dialog
                // stays open.
                if (liste_Fichiers.SelectedItem != null)
                {
                    // Reconstruction du chemin absolu à la volée
                    string dossier = this.Tag?.ToString() ?? "";
                    // For example, Tag "C:\jobs" and item "a.tprint" give "C:\jobs\a.tprint". If
                    // Tag is missing, only the file name is returned.
                    ReturnValue = System.IO.Path.Combine(dossier, liste_Fichiers.SelectedItem.ToString());
                }
                else return;
                break;
        }
        await getFermerPage();
    }

    /// <summary>
    /// Enter confirms the input types just as bt_Ok does. For any other type, ReturnValue keeps its
    /// current value and the window still closes.
    /// </summary>
    private async void Saisie_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            if (typeInfo == "copies") ReturnValue = txt_Copies.Text;
            else if (typeInfo == "scan") ReturnValue = txt_Scan.Text;
            else if (typeInfo == "password") ReturnValue = txt_Password.Password;
        
            await getFermerPage();
        }
    }
    private Control_Utils utils = new Control_Utils();

    private void txt_Copies_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Marks the input as handled, so the character is not inserted, whenever utils.IsNumeric
        // rejects the typed text.
        e.Handled = !utils.IsNumeric(e.Text);
    }
    
    /// <summary>
    /// Double-clicking a file confirms it in the same way as bt_Ok. A double-click with no selected
    /// item does nothing.
    /// </summary>
    private async void liste_Fichiers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (liste_Fichiers.SelectedItem != null)
        {
            // Reconstruction du chemin absolu à la volée
            string dossier = this.Tag?.ToString() ?? "";
            ReturnValue = System.IO.Path.Combine(dossier, liste_Fichiers.SelectedItem.ToString());
           await getFermerPage();
        }
    }
}
