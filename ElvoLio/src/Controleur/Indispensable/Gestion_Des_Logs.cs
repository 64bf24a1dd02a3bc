using System;
using System.Diagnostics;
using System.IO;

namespace ElvoLio.Controleur.Indispensable
{
    /// <summary>
    /// Writes one line per call to logs.txt under Control_Utils.logDir, creating the folder and
    /// file on first use. Any I/O failure goes to Trace and is never rethrown to the caller.
    /// </summary>
    class Gestion_Des_Logs
    {
        Control_Utils u = new Control_Utils();
        /// <summary>
        /// Level names are compared by exact string, so a title must match these values (case
        /// included) to be filtered.
        /// </summary>
        public static string info = "info";
        public static string erreur = "erreur";
        public static string demo = "demo";
        public static string critique = "critique";
        public static string debug = "debug";
        /// <summary>
        /// Off by default, so calls whose title is exactly "debug" are dropped until this is set.
        /// </summary>
        public static bool debugActif = false;
        public Gestion_Des_Logs()
        {
        }
        public void getReadLog(string titre, string message)
        {
            DateTime maintenant = DateTime.Now;
            string date = maintenant.ToString("dd/MM/yyyy HH:mm:ss");   /* <-- récupération de la date et l'heure actuelle */
            // The formatted day string is discarded, and only the single logs.txt file is ever
            // written.
            maintenant.ToString("dd-MM-yyyy");                          /* <-- récupération de la date actuelle */

            // On bloque l'envoi si le titre est "debug" ET que le mode n'est pas actif
            if (!debugActif && titre == debug)
            {
                return;
            }
            // The target is fixed and is not rotated by date, so the file grows with every call.
            string log_global = System.IO.Path.Combine(Control_Utils.logDir, "logs.txt");
            try
            {
                /*  Dans cette partie, on va enregistrer les different Logs */
                string user = Environment.UserName;
                // Préfixe je mets du nom + de la date dans chaque chaine 
                string formattedMessage = "[" + date + "] [" + user + "] - ";

                // Line shape: "[25/03/2024 14:05:09] [user] - titre - 'message'", with the message
                // quoted so leading or trailing spaces stay visible.
                formattedMessage += titre + " - '";
                formattedMessage += message + "'";
                /* Je créer déjà le fichier si il n'est pas existant et j'écrit dessus les différentes informations */
                if (!Directory.Exists(Control_Utils.logDir))
                {
                    Directory.CreateDirectory(Control_Utils.logDir);
                }
                if (!File.Exists(log_global))
                {
                    using (StreamWriter sw = File.CreateText(log_global))
                    {
                        // A new file gets a creation header before its first entry.
                        sw.WriteLine("Nouveau fichier log créé le : " + DateTime.Now.ToString());
                        sw.WriteLine(formattedMessage);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(log_global))
                    {
                        sw.WriteLine(formattedMessage);
                    }

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Une erreur c'est produite avec les logs : \n\n" + ex.Message, "Erreur critique !");
            }

        }
    }
}
