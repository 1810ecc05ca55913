using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EOBro
{
    static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);
        /// <summary>
        /// Buffer size passed both to the StringBuilder and to GetShortPathName, so a short path
        /// longer than this is not returned.
        /// </summary>
        const int MAX_PATH = 255;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDPIAware();

        public static string START_FILE = "";
        public static string LOGICIEL = ""; // IL, JLB, AH...
        public static string DISTRIB = ""; // AH, JLB, IL
        public static string APP_DATA = "";
        public static string HTDOCS = "";
        public static string ERROR_LOG = Path.GetTempPath() + "EOBro.log";

        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            // Registered before anything else so failures in the startup steps below are still
            // reported and logged.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyUnhandledExceptionHandler);

            SetProcessDPIAware();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Runs before any setting is read, so a corrupt user config is deleted before it can
            // throw later.
            CheckSettings();

            string APP_DIR = Directory.GetParent(Application.StartupPath).FullName;
            if (!File.Exists(APP_DIR + "\\apache\\bin\\httpd.exe"))
            {
                Fatal_erreur("Erreur 1 (répertoire d'intallation introuvable)");
            }

            string start_my_ini = "my.ini";
            string start_httpd_conf = "httpd.conf";
            
            // This one install folder takes its data and htdocs from fixed paths and skips the
            // PATH update entirely.
            if (APP_DIR == "D:\\IMS\\ImmobilierLoyer2")
            {
                APP_DATA = APP_DIR;
                HTDOCS = @"D:\IMS\ImmobilierLoyer\dalvotia\htdocs";
            }
            else
            {

                APP_DATA = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\immobilierloyer";

                // Common.php under the per-user folder marks a per-user install; without it the
                // machine-wide folder is tried, and the "2" configuration files are used with it
                // so both servers point at that shared data.
                if (!File.Exists(APP_DATA + @"\htdocs\Common.php"))
                { // La configuration apache n'est pas dans "Documents and Settings" : Pour les autres utilisateurs
                    APP_DATA = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\immobilierloyer";
                    start_my_ini = "my2.ini";
                    start_httpd_conf = "httpd2.conf";
                    if (!File.Exists(APP_DATA + @"\htdocs\Common.php"))
                    {

                        string username = System.Environment.UserName;
                        // The Wow6432Node key is read first and the plain key only for values
                        // still null or empty; these values serve only to build the error text,
                        // since this branch always ends in Fatal_erreur.
                        string iluser = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ImmobilierLoyer", "UserName", null);
                        string iltype = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ImmobilierLoyer", "AccountType", null);
                        string ildir = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ImmobilierLoyer", "DataDir", null);

                        if (string.IsNullOrEmpty(iluser))
                        {
                            iluser = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ImmobilierLoyer", "UserName", null);
                        }
                        if (string.IsNullOrEmpty(iltype))
                        {
                            iltype = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ImmobilierLoyer", "AccountType", null);
                        }
                        if (string.IsNullOrEmpty(ildir))
                        {
                            ildir = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ImmobilierLoyer", "DataDir", null);
                        }

                        string details = "";
                        details += "Logiciel installé pour l'utilisateur : " + iluser + " (" + iltype + ")\r\n";
                        details += "Utilisateur actuel : " + username + "\r\n";
                        details += "Répertoire des données : " + ildir + "\r\n";
                        details += "Répertoire de l'utilisateur actuel : " + APP_DATA + "\r\n";

                        Fatal_erreur("Erreur 2 (répertoire des données inaccessible).\r\n" + details);
                    }
                }
                HTDOCS = APP_DATA + @"\htdocs";

                // Mise à jour des variables d'environnement PATH
                // Si l'utilisateur est un admin, les modifications sont permanentes et iront dans les variables d'environnement utilisateurs
                // Sinon les modifications dans les variables utilisateurs n'auront pas d'effet et les changements se feront à la main dans les variables du process (ce qui ne changera pas la PATH de l'utilisateur mais nous suffit pour lancer la suite)
                EnvironmentVariableTarget target = EnvironmentVariableTarget.User;
                string user_path = Environment.GetEnvironmentVariable("PATH", target) ?? "";
                string MYSQL_BIN = APP_DIR + "\\mysql\\bin";
                // The check is a plain substring test, so a PATH already holding a longer path
                // that starts with this one counts as present and nothing is appended.
                if (!user_path.Contains(MYSQL_BIN))
                {
                    Environment.SetEnvironmentVariable("PATH", user_path + ";" + MYSQL_BIN, target);
                }
                /*Il faut faire deux fois une variable d'environnement parce qu'apparement
                elle ne sera pas modifier avant le redémarage du système.
                Alors comme on l'utilise toute de suite il faut la modifier dans le process en cour*/
                // The process copy of PATH must also get the bin folder, because a User-level
                // change does not reach the already-running process, and the child processes
                // inherit the process PATH.
                Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + MYSQL_BIN, EnvironmentVariableTarget.Process);

            }

            // ***********************************
            // Démarrage MySQL
            // ***********************************

            System.Diagnostics.ProcessStartInfo MyStart = new System.Diagnostics.ProcessStartInfo();
            // Short 8.3 paths avoid spaces in the install folder, which would otherwise split the
            // command line; if GetShortPathName fails the buffer stays empty and Start then
            // throws, giving error 3 or 4.
            MyStart.FileName = GetShortPath(APP_DIR + @"\mysql\bin\mysqld.exe");
            MyStart.Arguments = " --defaults-file=" + GetShortPath(APP_DIR + "\\mysql\\bin\\" + start_my_ini);
            MyStart.RedirectStandardOutput = true;
            MyStart.RedirectStandardError = true;
            MyStart.UseShellExecute = false;
            MyStart.CreateNoWindow = true;
            MyStart.WindowStyle = ProcessWindowStyle.Hidden;

            MyStart.EnvironmentVariables.Add("TempPath", APP_DIR + @"\mysql\bin");

            System.Diagnostics.Process mysql_process = new System.Diagnostics.Process();
            mysql_process.StartInfo = MyStart;
            mysql_process.EnableRaisingEvents = true;

            using (System.Net.Sockets.TcpClient tcpClient = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    // Port 7374 on loopback answering means a database server is already up, so
                    // mysqld is started only when this connection fails; a second instance would
                    // clash over the same data files.
                    tcpClient.Connect("127.0.0.1", 7374);

                } catch (Exception) {
                    try
                    {
                        mysql_process.Start();
                        // The redirected output is read and dropped, so a full pipe cannot block the server.
                        mysql_process.BeginOutputReadLine();
                        mysql_process.BeginErrorReadLine();
                    }
                    catch (Exception)
                    {
                        Fatal_erreur("Erreur 3 (impossible de lancer la base de données)");
                    }
                }
            }

            // ***********************************
            // Démarrage Apache
            // ***********************************

            MyStart.FileName = GetShortPath(APP_DIR + "\\apache\\bin\\httpd.exe");
            // With the per-user httpd.conf no argument is passed, and httpd falls back to its
            // default configuration file.
            MyStart.Arguments = start_httpd_conf == "httpd2.conf" ? " -f conf/httpd2.conf" : "";
            System.Diagnostics.Process apache_process = new System.Diagnostics.Process();
            apache_process.StartInfo = MyStart;
            apache_process.EnableRaisingEvents = true;

            try
            {
                apache_process.Start();
                apache_process.BeginOutputReadLine();
                apache_process.BeginErrorReadLine();
            }
            catch (Exception)
            {
                Fatal_erreur("Erreur 4 (impossible de lancer apache)");
            }

            // Vérification fichier de démarrage index.html
            START_FILE = HTDOCS + @"\index.html";

            if (!File.Exists(START_FILE))
            {
                Fatal_erreur("Erreur 5 (répertoire de données introuvable)");
            }

            // "Alliance Habitat" is tested before "JLB", so a file containing both yields AH; a
            // missing file or neither string yields IL.
            if (File.Exists(HTDOCS + @"\php\distrib.php") && File.ReadAllText(HTDOCS + @"\php\distrib.php").Contains("Alliance Habitat"))
            {
                DISTRIB = "AH";
            }
            else if (File.Exists(HTDOCS + @"\php\distrib.php") && File.ReadAllText(HTDOCS + @"\php\distrib.php").Contains("JLB"))
            {
                DISTRIB = "JLB";
            }
            else
            {
                DISTRIB = "IL";
            }
            Application.Run(new Form1());
        }

        private static void Fatal_erreur(string erreur) {
            MessageBox.Show(erreur + ". Le logiciel n'est pas correctement installé. Essayez de le réinstaller.", "Erreur");
            Form1.Debug_Log(erreur);
            // Under a debugger the process keeps running after a fatal error so the remaining
            // steps can still be stepped through; otherwise it exits with code 1.
            if (!Debugger.IsAttached)
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Returns the 8.3 form of an existing path; the path must exist for the call to succeed.
        /// </summary>
        private static string GetShortPath(string path)
        {
            StringBuilder shortPath = new StringBuilder(MAX_PATH);
            GetShortPathName(path, shortPath, MAX_PATH);
            return shortPath.ToString();
        }

        // Intercepter les erreurs non gérées
        static void MyUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The cast assumes a CLR exception; a non-Exception object would throw inside the
            // handler.
            Exception e = (Exception)args.ExceptionObject;
            
            // MessageBox va mettre l'application HS !!!
            MessageBox.Show("Erreur d'exécution.\r\n" + e.Message, "Erreur");
            Form1.Debug_Log(e.Message);
            Console.WriteLine("MyHandler caught : " + e.Message);
            Console.WriteLine("Runtime terminating: {0}", args.IsTerminating);
        }

        // Vérification de la configuration en cas de problème avec les paramètres du programme
        public static bool CheckSettings()
        {
            bool restarting = false;

            try
            {
                // ConfigurationManager.OpenExeConfiguration() will load the config OR throw an exception if it fails to parse the config
                System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);

            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // Can we get the file in error from the exception?
                string filenameInError = string.Empty;

                // Get the immediate inner exception and try to get the filename from there
                if (!string.IsNullOrEmpty(ex.Filename))
                {
                    filenameInError = ex.Filename;
                }
                else
                {
                    // Try another property..
                    var xmlEx = ex.InnerException as System.Configuration.ConfigurationErrorsException;

                    if (xmlEx != null && !string.IsNullOrEmpty(xmlEx.Filename))
                    {
                        filenameInError = xmlEx.Filename;
                    }
                }

                // The file is deleted only when a name was found and the file still exists;
                // otherwise the exception is swallowed and false is returned.
                if (!string.IsNullOrEmpty(filenameInError) && System.IO.File.Exists(filenameInError))
                {
                    System.IO.FileInfo configInError = new System.IO.FileInfo(filenameInError);

                    // The watcher is created before the delete so that a deletion not yet visible
                    // can still be waited on.
                    System.IO.FileSystemWatcher settingsFileWatcher = new System.IO.FileSystemWatcher(configInError.Directory.FullName, configInError.Name);

                    // The -file- has an invalid setting.. 
                    // This is generally caused by a previous error writing an invalid configuration setting to the file..
                    // 'Nuking' the config is the easiest solution and lets the app continue to run.
                    System.IO.File.Delete(filenameInError);

                    restarting = true;

                    // Wait for filesystem to delete/recreate the config..
                    while (System.IO.File.Exists(filenameInError))
                    {
                        // Waits for the Deleted event, checking again each second in case it came before the wait.
                        settingsFileWatcher.WaitForChanged(System.IO.WatcherChangeTypes.Deleted, 1000);
                    }

                }

            }

            // True only when a corrupt config file was deleted; Main ignores this value.
            return restarting;
        }
    }
}
