/*
 * Builds the right-click menu for elements on the main window's canvas and styles it in code. The
 * copy, paste, cut and delete items send real keystrokes through InputSimulator, so the command
 * goes to whichever control has keyboard focus. The clear and invert items act on a target grid,
 * and the stacking and alignment submenus call W_Principal's button handlers. Every action, and
 * the check done each time the menu opens, finds its target through ObtenirGridCible: the current
 * selection first, then the focused grid. When the menu opens, each item is shown, hidden, enabled
 * or disabled by matching its Tag against the localized header texts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Serialization;
using ElvoLio.Controleur.Indispensable;
using ElvoLio.Settings;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Effects;
using WindowsInput.Native;
using WindowsInput;
using ElvoLio.UI.Controles.Elements;


namespace ElvoLio.UI.Controles.Main
{
#pragma warning disable IDE1006 // Styles d'affectation de noms
    class C_Controle_ContexteMenu
    {
        /// <summary>
        /// Expression-bodied, so each use reads LanguageManager.Instance at that moment rather than
        /// keeping a copy from construction.
        /// </summary>
        private static LanguageManager _lang => LanguageManager.Instance;

        private Control_Utils utils = new Control_Utils();
        private Color CouleurNoir = Control_Utils.CouleurNoir;
        /// <summary>
        /// Read once, when the instance is created. It is null if the application's main window is
        /// not a W_Principal at that point; GetLeContextMenu can then fill it from its main
        /// argument.
        /// </summary>
        private W_Principal mainWindow = Application.Current.MainWindow as W_Principal;


        /// <summary>
        /// Returns null when there is no target, and every caller treats null as "the menu is not
        /// over an element".
        /// </summary>
        private Grid ObtenirGridCible()
        {
            if (mainWindow == null) return null;

            if (mainWindow.elementsSelectionnes != null && mainWindow.elementsSelectionnes.Count > 0)
            {
                // Only the first selected element counts. If it is a Grid it is the target itself;
                // otherwise its nearest parent Grid found by utils.FindParentGrid is used.
                var premierElement = mainWindow.elementsSelectionnes.First();
                // On cherche le parent grid de l'élément survolé
                return premierElement as Grid ?? utils.FindParentGrid(premierElement);
            }

            if (mainWindow.gridFocus != null)
                return mainWindow.gridFocus;

            return null;
        }

        /// <summary>
        /// Builds a new ContextMenu on each call, with its own handlers, and attaches it to
        /// element. If element is null, the menu is built but attached to nothing.
        /// </summary>
        public void GetLeContextMenu(FrameworkElement element, string path = null, FrameworkElement enfantGrid = null, W_Principal main = null)
        {
            var contextMenu = new ContextMenu();
            contexMenuDesign(contextMenu);
            // The main argument is used only when the field is still null. If both are null, the
            // method returns before adding any item and the element gets no menu.
            if(mainWindow == null)
            {
                mainWindow = main;
            }

            if (mainWindow == null) return;

            // One simulator is shared by the keystroke items. For example, copy sends a Ctrl+C
            // chord to the focused control, so these items depend on focus rather than on
            // ObtenirGridCible.
            var sim = new InputSimulator();

            // copier
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "copier"), "Ctrl+C", "\uE8C8", () =>
            {
                sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_C);
            });


            // coller
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "coller"), "Ctrl+V", "\uE77F", () =>
            {
                sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V);
            });

            // couper
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "couper"), "Ctrl+X", "\uE8C6", () =>
            {
                sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_X);
            });

            // vider
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "vider"), "", "\uE750", () =>
            {
                // Clears only the first TextBox child of the target grid. When there is no target
                // or no TextBox, nothing happens.
                Grid cible = ObtenirGridCible();
                var txt = cible?.Children.OfType<TextBox>().FirstOrDefault();
                if (txt != null) txt.Text = "";
            });

            // supprimer
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "supprimer"), "Ctrl+Suppr", "\uE74D", () =>
            {
                // The "Ctrl+Suppr" set as InputGestureText is display text only; the action itself
                // is the simulated Ctrl+Delete chord.
                sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.DELETE);
            });

            //**** Avec le traitement associe de chaque element */
            AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "inverser_Couleur"), "", "\uE891", () =>
            {
                Grid gridCible = ObtenirGridCible();
                var img = gridCible?.Children.OfType<Image>().FirstOrDefault();
                // Only the first Image child of the target grid is inverted.
                if (img != null) Element_Image.InverserImage(img);
            });

            // Séparateur
            AddSeparator(contextMenu);

            // Superposition
            var menuPositions = AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "superposition"), "", "\uE81E", () => { });
            // The parent item has an empty action; items added to it through AddMenuItem become
            // its submenu, because MenuItem is an ItemsControl.
            if (menuPositions != null)
            {
                // Wraps each handler so that it runs only if a target still exists at click time.
                // The handlers receive null for both sender and event arguments.
                Action AvecCheckPositionnement(Action actionPosition) => () => { if (ObtenirGridCible() != null) actionPosition(); };

                AddMenuItem(menuPositions, _lang.GetFromPage("Clic_Droit", "super_1"), "", "\uE883", AvecCheckPositionnement(() => mainWindow.bt_MonterHaut_Click(null, null)));
                AddMenuItem(menuPositions, _lang.GetFromPage("Clic_Droit", "super_2"), "", "\uEB64", AvecCheckPositionnement(() => mainWindow.bt_MonterToutEnHaut_Click(null, null)));
                AddMenuItem(menuPositions, _lang.GetFromPage("Clic_Droit", "super_3"), "", "\uEB61", AvecCheckPositionnement(() => mainWindow.bt_Descendre_Click(null, null)));
                AddMenuItem(menuPositions, _lang.GetFromPage("Clic_Droit", "super_4"), "", "\uE882", AvecCheckPositionnement(() => mainWindow.bt_DescendreEnBas_Click(null, null)));
            }

            // Alignement
            var menuAlignement = AddMenuItem(contextMenu, _lang.GetFromPage("Clic_Droit", "alignement"), "", "\uE00D", () => { });
            if (menuAlignement != null)
            {
                // Redeclared because the helper above is scoped to the previous block.
                Action AvecCheckPositionnement(Action actionPosition) => () => { if (ObtenirGridCible() != null) actionPosition(); };

                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_1"), "", "\uE00D", AvecCheckPositionnement(() => mainWindow.bt_PositionGauche_Click(null, null)));
                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_2"), "", "\uE010", AvecCheckPositionnement(() => mainWindow.bt_PositionDroit_Click(null, null)));
                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_3"), "", "\uE00C", AvecCheckPositionnement(() => mainWindow.bt_PositionTop_Click(null, null)));
                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_4"), "", "\uE015", AvecCheckPositionnement(() => mainWindow.bt_PositionBottom_Click(null, null)));
                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_5"), "", "\uE00F", AvecCheckPositionnement(() => mainWindow.bt_PositionCentreVerticalement_Click(null, null)));
                AddMenuItem(menuAlignement, _lang.GetFromPage("Clic_Droit", "alignement_6"), "", "\uE011", AvecCheckPositionnement(() => mainWindow.bt_PositionCentreHorison_Click(null, null)));
            }

            // Gérer la visibilité dynamique à l’ouverture
            contextMenu.Opened += (s, e) =>
            {
                // Recomputed on every opening, because the selection or focus can change after the
                // menu was attached.
                Grid gridCible = ObtenirGridCible();

                bool estSurElement = gridCible != null;
                bool estSurImage = estSurElement && gridCible.Children.OfType<Image>().Any();
                bool estSurTexte = estSurElement && gridCible.Children.OfType<TextBox>().Any();

                void majEtatItems(ItemCollection items)
                {
                    foreach (var item in items)
                    {
                        if (item is not MenuItem mi) continue;

                        // Items are found by Tag, which AddMenuItem sets to the header text. Any
                        // two items with the same localized header therefore get the same
                        // treatment.
                        string tag = mi.Tag as string ?? "";

                        if (tag == _lang.GetFromPage("Clic_Droit", "coller"))
                        {
                            // Paste stays enabled whether or not there is a target.
                            mi.IsEnabled = true;
                            mi.SetResourceReference(Control.ForegroundProperty, "Couleur_Texte");
                        }
                        else if (tag == _lang.GetFromPage("Clic_Droit", "inverser_Couleur"))
                        {
                            // Invert is hidden, not disabled, unless the target grid holds an
                            // Image.
                            mi.Visibility = estSurImage ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else if (tag == _lang.GetFromPage("Clic_Droit", "vider"))
                        {
                            // Likewise, "vider" is shown only when the target grid holds a
                            // TextBox.
                            mi.Visibility = estSurTexte ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else
                        {
                            // Every other item is enabled only when a target exists, including
                            // both submenu parents and their children. Separators are skipped
                            // because they are not MenuItems.
                            mi.IsEnabled = estSurElement;
                            mi.SetResourceReference(Control.ForegroundProperty, estSurElement ? "Couleur_Texte" : "Couleur_Disabled");
                        }

                        // Recurses into submenus. For example, with no target, the "superposition"
                        // parent and all four of its children end up disabled with the
                        // Couleur_Disabled foreground.
                        if (mi.Items.Count > 0) majEtatItems(mi.Items);
                    }
                }

                majEtatItems(contextMenu.Items);
            };

            if (element != null) element.ContextMenu = contextMenu;
        }

        private void AddSeparator(ContextMenu menu)
        {
            // FindResource throws if "MenuItemSeparatorStyle" is not found in the application
            // resources.
            var separator = new Separator
            {
                Style = (System.Windows.Style)Application.Current.FindResource("MenuItemSeparatorStyle")
            };
            menu.Items.Add(separator);
        }

        #region Design

        /// <summary>
        /// Static and usable on any ContextMenu. It sets sizes and font, then replaces the control
        /// template with a rounded, shadowed Border that wraps a StackPanel around an
        /// ItemsPresenter, so the items render inside the Border.
        /// </summary>
        public static void contexMenuDesign(ContextMenu contextMenu)
        {
            contextMenu.MinWidth = 250;
            contextMenu.FontSize = 13;
            contextMenu.BorderThickness = new Thickness(0);
            contextMenu.Margin = new Thickness(10);
            contextMenu.Padding = new Thickness(10);
            contextMenu.FontFamily = new FontFamily("Afacad");

            // Créer un style avec template pour appliquer les coins arrondis et l'ombre
            var style = new Style(typeof(ContextMenu));

            // Template minimal pour un ContextMenu arrondi et ombré
            var template = new ControlTemplate(typeof(ContextMenu));

            var border = new FrameworkElementFactory(typeof(Border));
            // A resource reference rather than a fixed brush, so the background follows later
            // changes to "Couleur_Menu_Noir".
            border.SetResourceReference(Border.BackgroundProperty, "Couleur_Menu_Noir");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            // Appliquer une ombre portée
            var shadowEffect = new DropShadowEffect
            {
                ShadowDepth = 2,
                Color = Colors.Black,
                Opacity = 0.5,
                BlurRadius = 10
            };
            border.SetValue(Border.EffectProperty, shadowEffect);

            // Ajouter un panneau empilable pour les MenuItems
            var stackPanel = new FrameworkElementFactory(typeof(StackPanel));
            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));

            stackPanel.AppendChild(itemsPresenter);
            border.AppendChild(stackPanel);
            // The Border is the template root; the shadow and corner radius apply to the whole
            // menu.
            template.VisualTree = border;

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            // A dynamic resource in the setter, so the text colour follows "Couleur_Texte" when
            // that resource changes.
            style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Couleur_Texte")));

            contextMenu.Style = style;
        }

        /// <summary>
        /// Returns the created item so callers can add children to it. Tag receives the header
        /// text, which the Opened handler later matches.
        /// </summary>
        public static MenuItem AddMenuItem(ItemsControl menu, string header, string inputGesture, string iconText, Action clickAction)
        {
            var menuItem = new MenuItem
            {
                InputGestureText = inputGesture,
                Margin = new Thickness(2),
                Padding = new Thickness(0, 0, 5, 0),
                Tag = header
            };

            var headerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // === Icône dans un cadre carré ===
            var iconBorder = new Border
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Width = 30,
                Height = 30,
                Margin = new Thickness(5, 0, 5, 0)
            };

            // Détecter si l’icône est une lettre ou un symbole Material
            bool isSymbolLetterIcon = new[] {"\uE015","\uE00C","\uE00D","\uE00F","\uE010","\uE011",
                                    "\uE86C","\uE892","\uEB35","\uEB34",
                                    "\uE893","\uE891","\uE015","\uE00C","\uE00D","\uE00F",
                                    "\uE010","\uE3DC","\uE882","\uEB61","\uEB64","\uE883", "\uE011", "\uE891"}.Any(icon => iconText.Contains(icon)); // exemples de lettres via symboles Material

            var fontFamily = isSymbolLetterIcon
                ? new FontFamily("Material Symbols Outlined")
                : new FontFamily("Segoe Fluent Icons");

            var iconBlock = new TextBlock
            {
                Text = iconText,
                FontFamily = fontFamily,
                FontSize = 16,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            iconBorder.Child = iconBlock;
            headerPanel.Children.Add(iconBorder);

            // === Texte ===
            var headerTextBlock = new TextBlock
            {
                Text = header,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 14,
                Margin = new Thickness(10, 0, 0, 0)
            };

            headerPanel.Children.Add(headerTextBlock);

            // === Assemblage final ===
            menuItem.Header = headerPanel;
            // The wrapped action is captured in this closure, so the action chosen when the item
            // is built is the one that runs.
            menuItem.Click += (s, e) => clickAction();

            // menu can be a ContextMenu or a MenuItem; this is how the submenus are nested.
            menu.Items.Add(menuItem);
            return menuItem;
        }
      

        #endregion
    }
}
