/*
 * Starts a Windows Forms retail client. It reads SQL server names from ApplicationConfig.ini
 * beside the executable, picks one, and builds a shared connection string with a fixed login. It
 * then allows one instance per configured application id, applies a customized Romanian culture,
 * runs database checks, and may replace the executable with a newer compressed build stored in the
 * database. After that it shows a login window and opens the main window chosen by the code the
 * login returns. Assemblies the runtime cannot find go through a handler that compares the DLL on
 * disk with the database row and downloads and inflates it when they differ. Run must come first,
 * because CreateConnection sets _server and _saConnectionString, which every later database call
 * reads.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DraroLio
{
    internal class EasyRetailApp
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced and owned for the whole life
        /// of the process.
        /// </summary>
        private static Mutex mutex = null;
        /// <summary>
        /// Splash form created by Login and run on a background thread; Start checks whether it has
        /// been disposed before showing a second one.
        /// </summary>
        private static WaitForm? waitForm = null;
        /// <summary>
        /// Code returned by the login form; empty means the login failed, and Start maps it to a
        /// window assembly name.
        /// </summary>
        private static string cod_interfata = string.Empty;
        /// <summary>
        /// Server chosen by GetServer, lower-cased and with "local" or "(local)" turned into
        /// "localhost"; also used in error messages.
        /// </summary>
        private static string _server;
        /// <summary>
        /// Set once GetDatabaseFileInfo sees a lost-connection error; after that it returns empty
        /// info without querying, so ResolveAssembly skips its version check.
        /// </summary>
        private static bool conex_pierduta = false;
        /// <summary>
        /// Log folder under the base directory, created on demand by InvokeShowMsg.
        /// </summary>
        private static string caleLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Log");
        /// <summary>
        /// Serializes ResolveAssembly so two resolutions cannot check and rewrite the same DLL file
        /// at the same time.
        /// </summary>
        private static readonly object _syncObject = new object();
        /// <summary>
        /// Targets the AppStore database with MARS on; stays null until Run has called
        /// CreateConnection.
        /// </summary>
        private static SqlConnectionStringBuilder _saConnectionString;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string sClassName, string sAppName);

        /// <summary>
        /// Start passes 9, the Win32 restore command, to bring back the other instance's window.
        /// </summary>
        [DllImport("User32")]
        public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

        [DllImport("User32")]
        public static extern bool SwitchToThisWindow(IntPtr hWnd, bool fUnknown);


        /// <summary>
        /// Fills the byte buffer with NUL-terminated "key=value" entries plus a final extra NUL,
        /// and returns the character count without that final NUL.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// Unicode variant that reads a single key into the StringBuilder, returning the default
        /// value when the key is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Hooks the default load context before any static member runs, so assemblies not found in
        /// the application folder, such as the window assemblies, reach ResolveAssembly.
        /// </summary>
        static EasyRetailApp()
        {
            AssemblyLoadContext.Default.Resolving += ResolveAssembly;
        }

        /// <summary>
        /// Any exception, including a missing INI file or no reachable server, is shown with its
        /// full text and ends the run.
        /// </summary>
        public static void Run()
        {
            try
            {
                CreateConnection();
                Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Fails early if the INI file is missing, then resolves the server (which throws when none
        /// answers) and builds the shared AppStore connection string.
        /// </summary>
        private static void CreateConnection()
        {
            string path = Path.Combine(Application.StartupPath, "ApplicationConfig.ini");
            if (!File.Exists(path))
                throw new Exception("Fisierul de parametri nu exista!\r\nContactati administratorul aplicatiei!");

            _server = GetServer();
            _saConnectionString = new SqlConnectionStringBuilder
            {
                IntegratedSecurity = false,
                MultipleActiveResultSets = true,
                PersistSecurityInfo = false,
                DataSource = _server,
                InitialCatalog = "AppStore",
                ApplicationName = "DraroLio",
                UserID = "login_app",
                Password = "<password>",
                TrustServerCertificate = true
            };
        }

        /// <summary>
        /// Example: a section holding SERVER=A and SERVER#=B comes back as
        /// "SERVER=A\0SERVER#=B\0\0" with count 18; GetString over 17 bytes drops the last entry's
        /// NUL, so Split yields two items. An absent or empty section gives count 0, GetString with
        /// -1 throws, and the catch returns the empty array. Sections longer than the 4096-byte
        /// buffer are cut off by the API.
        /// </summary>
        public static String[] GetIniStrings(String iniFile, String section)
        {
            String[] result = new string[0];
            try
            {
                byte[] lpszBuffer = new byte[4096];
                int countOfEntries = GetPrivateProfileSection(section, lpszBuffer, lpszBuffer.Length, iniFile);
                result = Encoding.ASCII.GetString(lpszBuffer, 0, countOfEntries - 1).Split('\0');
            }
            catch
            {
            }
            return result;
        }

        public static string GetServer()
        {
            string server = string.Empty;
            try
            {
                // These settings are used only to test candidates against master; the final
                // connection string is built separately in CreateConnection.
                var builder = new SqlConnectionStringBuilder();
                builder.IntegratedSecurity = false;
                builder.PersistSecurityInfo = false;
                builder.InitialCatalog = "master";
                builder.UserID = "login_app";
                builder.Password = "<password>";
                builder.ApplicationName = "DraroLio";
                builder.TrustServerCertificate = true;

                string[] servere = GetIniStrings(Application.StartupPath + "\\ApplicationConfig.ini", "Servere SQL");
                // Keeps only keys beginning with "SERVER" (case-sensitive), drops anything after
                // ';', strips the prefix, '=' and '#', and upper-cases. Example:
                // "SERVER=Srv1\Inst;main" becomes "SRV1\INST", and is lower-cased again below.
                servere = servere.Where(x => x.StartsWith("SERVER")).Select(x => x.Split(';')[0]).Select(x => x.Substring("SERVER".Length).ToUpper().Replace("=", string.Empty).Replace("#", string.Empty)).ToArray();
                string candidat;

                bool conectat = false;
                candidat = string.Empty;

                // A single entry is returned untested, so an unreachable lone server only fails
                // later, when VerificareActualizare opens its connection.
                if (servere.Count() == 1)
                {
                    candidat = servere[0].ToLower().Trim();
                    if (candidat == "local" || candidat == "(local)" )
                        candidat = "localhost";
                    server = candidat;
                    return candidat;
                }

                // Candidates are tried in INI order and the first one that opens wins; an empty
                // list skips the loop and reaches the throw below.
                foreach (string item in servere)
                {
                    candidat = item.ToLower().Trim();
                    if (candidat == "local" || candidat == "(local)")
                        candidat = "localhost";
                    builder.DataSource = candidat;
                    // A 3-second timeout keeps each failed trial short when several servers are
                    // listed.
                    builder.ConnectTimeout = 3;
                    using var connection = new SqlConnection(builder.ToString());
                    try
                    {
                        connection.Open();
                        server = candidat;
                        conectat = true;
                        break;
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                if (!conectat)
                    throw new Exception("Eroare conexiune server SQL");
            }
            catch
            {
                throw;
            }
            return server;
        }

        /// <summary>
        /// Runs the startup sequence in order: single-instance check, culture, database checks,
        /// self-update, login, then the main window. Any exception is logged in full, only its
        /// message is shown, and Start returns.
        /// </summary>
        private static void Start()
        {
            try
            {
                // Verific sa nu mai ruleze prealabil o alta instanta a ACESTEI aplicatii in memorie.
                string f_ini = Path.Combine(Application.StartupPath, "ApplicationConfig.ini");
                if (!File.Exists(f_ini))
                    throw new Exception("Fisierul de parametri nu exista!\r\nContactati administratorul aplicatiei!");

                StringBuilder ss = new StringBuilder(255);
                _ = GetPrivateProfileString("Id", "application", string.Empty, ss, 255, f_ini);

                string application = ss.ToString().Trim();

                // The mutex name combines "DraroLio" with the [Id] application value, so installs
                // with different ids can run side by side while the same id is limited to one
                // instance.
                mutex = new Mutex(true, "DraroLio" + application, out bool createdNew);
                if (!createdNew)
                {
                    // When another instance holds the mutex, the first other process named
                    // DraroLio is restored and focused; Start returns either way, even if no such
                    // process is found.
                    Process[] processes = Process.GetProcessesByName("DraroLio").Where(p => p.Id != Process.GetCurrentProcess().Id).ToArray();
                    if (processes.Length > 0)
                    {
                        IntPtr hWnd = processes[0].MainWindowHandle;
                        _ = ShowWindowAsync(new HandleRef(null, hWnd), 9);
                        _ = SwitchToThisWindow(hWnd, true);
                    }
                    return;
                }

                // Schimb cultura interfetei
                Application.EnableVisualStyles();
                // Must run before any window is created, because WinForms rejects this call once a
                // control exists.
                Application.SetCompatibleTextRenderingDefault(false);

                // Day/month/year dates with '/', 24-hour times, a comma for decimals and a dot for
                // grouping, so 1234.5 with format N1 prints "1.234,5".
                CultureInfo cul = new CultureInfo("ro-RO");
                DateTimeFormatInfo dtfi = new DateTimeFormatInfo
                {
                    DateSeparator = "/",
                    ShortDatePattern = "dd/MM/yyyy",
                    ShortTimePattern = "HH:mm:ss",
                    LongDatePattern = "dd MMMM yyyy",
                    LongTimePattern = "HH:mm:ss zzz",
                    AMDesignator = "AM",
                    PMDesignator = "PM",
                    AbbreviatedDayNames = ["L", "Ma", "Mi", "J", "V", "S", "D"],
                    DayNames = ["Luni", "Marti", "Miercuri", "Joi", "Vineri", "Sambata", "Duminica"],
                    AbbreviatedMonthNames = ["Ian", "Feb", "Mar", "Apr", "Mai", "Iun", "Iul", "Aug", "Sep", "Oct", "Nov", "Dec", string.Empty],
                    MonthNames = ["Ianuarie", "Februarie", "Martie", "Aprilie", "Mai", "Iunie", "Iulie", "August", "Septembrie", "Octombrie", "Noiembrie", "Decembrie", string.Empty],
                    FirstDayOfWeek = DayOfWeek.Monday
                };
                cul.DateTimeFormat = dtfi;
                cul.NumberFormat.NumberDecimalSeparator = ",";
                cul.NumberFormat.NumberGroupSeparator = ".";
                cul.NumberFormat.CurrencyDecimalSeparator = ",";
                cul.NumberFormat.CurrencyGroupSeparator = ".";
                // Sets the culture only on the current thread, which later runs the login and main
                // forms.
                Thread.CurrentThread.CurrentCulture = cul;
                Thread.CurrentThread.CurrentUICulture = cul;


                // Se actualizeaza/descarca daca este cazul componentele EXE pentru aceasta versiune.
                VerificareExecutie(_saConnectionString.ConnectionString);
               
                // Returns normally when no newer build exists; otherwise it replaces the
                // executable and exits the process.
                ActualizeazaExecutabil();



                // Se face logarea in aplicatie de catre utilizatorul final.
                if (!Login()) return;

                // Login disposes waitForm when the login form's handle is created, so in that case
                // this shows a fresh splash on its own background message loop.
                WaitForm? waitForm1 = new WaitForm();
                if (waitForm == null || waitForm.IsDisposed)
                {
                    waitForm1 = new WaitForm();
                    _ = Task.Run(() =>
                    {
                        waitForm1.Show();
                        System.Windows.Forms.Application.Run(waitForm1);
                    });
                }

                // Se deschide aplicatia.
                string nume_form = string.Empty;
                // Example: "M" opens DraroLio.WindowM, while "A" and any unlisted code fall
                // through to DraroLio.WindowA.
                switch (cod_interfata)
                {
                    case "A":
                    default:
                        nume_form = "DraroLio.WindowA";
                        break;
                    case "B":
                        nume_form = "DraroLio.WindowB";
                        break;
                    case "D":
                        nume_form = "DraroLio.WindowD";
                        break;
                    case "M":
                        nume_form = "DraroLio.WindowM";
                        break;
                    case "W":
                        nume_form = "DraroLio.WindowW";
                        break;
                    case "E":
                        nume_form = "DraroLio.WindowE";
                        break;
                }

                // Goes through the same resolver as the Resolving event, so the window DLL is
                // checked against the database and downloaded if needed; null means no file
                // exists.
                Assembly? asm = ResolveAssembly(nume_form);
                if (asm == null) throw new Exception("Interfata " + nume_form + " nu exista.");

                // The type name is the assembly name plus ".DeschideForm", e.g.
                // DraroLio.WindowB.DeschideForm; CreateInstance returns null if that type is
                // missing.
                Form? frm = asm.CreateInstance(nume_form + ".DeschideForm") as Form;
                if (frm == null) throw new Exception(nume_form + " Nu a putut fi deschis corespunzator.");
                // The splash forms are disposed once the main form has a window handle, so the
                // splash stays up until the main window is about to appear.
                if (waitForm != null && !waitForm.IsDisposed)
                    frm.HandleCreated += (s, e) => waitForm.Dispose();
                if (waitForm1 != null && !waitForm1.IsDisposed)
                    frm.HandleCreated += (s, e) => waitForm1.Dispose();
                // Blocks until the main form closes.
                System.Windows.Forms.Application.Run(frm);
            }
            catch (Exception ex)
            {
                InvokeShowMsg(ex.Message, ex.ToString());
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Builds a master connection for the given credentials, with pooling and connection retry
        /// turned off so each open is a fresh attempt; the timeout defaults to 15 seconds.
        /// </summary>
        internal static string GetConnectionString(string server, string utiliz, string parola, int timeout = 15)
        {
            var builder = new SqlConnectionStringBuilder
            {
                ApplicationName = "DraroLio",
                ConnectTimeout = timeout,
                DataSource = server,
                InitialCatalog = "master",
                IntegratedSecurity = false,
                MultipleActiveResultSets = false,
                PersistSecurityInfo = false,
                Pooling = false,
                UserID = utiliz.Trim(),
                Password = parola.Trim(),
                TrustServerCertificate = true,
                ConnectRetryCount = 0
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Checks run in a fixed order (fresh install, database version, admin SID), and the first
        /// failure stops the rest.
        /// </summary>
        private static void VerificareExecutie(string? connectionString)
        {
            try
            {
                VerificareActualizare(connectionString);
                VerificareVersiuneServer(connectionString);
                VerificareSIDAdmin(connectionString);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes only when dbo.conturi has no undeleted service-account row; ExecuteScalar returns
        /// null on no rows, while a row with a NULL name returns DBNull and still throws.
        /// </summary>
        private static void VerificareActualizare(string? connectionString)
        {
            using var conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                // Any connection error is replaced by a message naming the server from _server.
                throw new Exception($"Nu se poate realiza conexiunea la serverul SQL!\r\nServer: {_server}\r\nUser: application");
            }
            using var cmd = conn.CreateCommand();
            // A timeout of 0 lets the query wait without limit.
            cmd.CommandTimeout = 0;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT name_login FROM dbo.conturi where flag_service_account = 1 and deleted = 0";
            var obj = cmd.ExecuteScalar();
            if (obj != null)
                throw new Exception("Instalarea nu este una noua!");
        }

        /// <summary>
        /// Requires an undeleted 'admin' row with a non-null sid; otherwise it throws a message
        /// telling the user to run the reset tool.
        /// </summary>
        private static void VerificareSIDAdmin(string? connectionString)
        {
            using var conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                throw new Exception($"Nu se poate realiza conexiunea la serverul SQL!\r\nServer: {_server}\r\nUser: application");
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = 0;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT TOP 1 sid FROM dbo.conturi WHERE (name_login = 'admin') AND (sid IS NOT NULL) and deleted = 0";
            var obj = cmd.ExecuteScalar();
            if (obj == null)
                throw new Exception("Nu este initializat userul ADMIN!\r\nVa rog sa descarcati si sa rulati EasyRetailReset.exe (care se gaseste in folderul de instalare).\r\nDupa rulare, modificati setarea serverului sql in ApplicationConfig.ini.\r\nApoi mai porniti odata aplicatia EasyRetail.");
        }

        /// <summary>
        /// Reads a version from dbo.app_versions and needs at least 22000000, so 21999999 fails.
        /// </summary>
        private static void VerificareVersiuneServer(string? connectionString)
        {
            using var conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                throw new Exception($"Nu se poate realiza conexiunea la serverul SQL!\r\nServer: {_server}\r\nUser: application");
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = 0;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT TOP 1 versiune FROM dbo.app_versions";
            // "as int?" yields null when there are no rows or the value is not a boxed int, such
            // as a string or bigint, and null also fails the check.
            var obj = cmd.ExecuteScalar() as int?;
            if (obj == null || obj < 22000000)
            {
                throw new Exception($"Baza de date din server este in alta versiune.\r\nVersiune: {obj}\r\nContactati administratorul aplicatiei!");
            }
        }

        /// <summary>
        /// Variant of the self-update that restarts through the shell from the base directory and
        /// kills the current process, without passing the server to the new process.
        /// </summary>
        private static void _ActualizeazaExecutabil()
        {
            if (Debugger.IsAttached)
            {
                return;
            }
            string path = Process.GetCurrentProcess().MainModule.FileName;
            try
            {
                var name = Assembly.GetExecutingAssembly().GetName();
                var local_version = name.Version;
                byte[] reader_file = null;

                using var conn = new SqlConnection(_saConnectionString.ConnectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT versiune, file_buffer FROM dbo.app_versions WHERE (application_name = @application_name) AND (versiune > @local_version)";
                cmd.Parameters.Add(new SqlParameter("application_name", name.Name));
                cmd.Parameters.Add(new SqlParameter("local_version", local_version.ToString()));
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var reader_version = Version.Parse(reader.GetString("versiune"));
                            if (reader_version > local_version)
                            {
                                local_version = reader_version;
                                reader_file = (byte[])reader.GetValue("file_buffer");
                            }
                        }
                    }
                }

                if (reader_file != null)
                {
                    File.Move(path, path + ".old", true);
                    DecompressFile(reader_file, path);
                    using var proc = new Process();
                    proc.StartInfo.FileName = path;
                    proc.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                    proc.StartInfo.WorkingDirectory = AppContext.BaseDirectory;
                    proc.StartInfo.UseShellExecute = true;
                    proc.Start();

                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                if (!File.Exists(path) && File.Exists(path + ".old"))
                    File.Move(path + ".old", path, true);

                MessageBox.Show(ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Replaces the running executable with the newest compressed build stored for this
        /// assembly name, restarts it and exits. It is skipped under a debugger so local builds are
        /// not overwritten.
        /// </summary>
        private static void ActualizeazaExecutabil()
        {
            if (Debugger.IsAttached)
            {
                return;
            }
            string path = Environment.ProcessPath;
            // Removes the .old copy left by an earlier update; File.Delete does nothing when the
            // file is missing.
            File.Delete(path + ".old");
            try
            {
                var name = Assembly.GetExecutingAssembly().GetName();
                var local_version = name.Version;
                byte[] reader_file = null;

                using var conn = new SqlConnection(_saConnectionString.ConnectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT versiune, file_buffer FROM dbo.app_versions WHERE (application_name = @application_name) AND (versiune > @local_version)";
                cmd.Parameters.Add(new SqlParameter("application_name", name.Name));
                cmd.Parameters.Add(new SqlParameter("local_version", local_version.ToString()));
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var reader_version = Version.Parse(reader.GetString("versiune"));
                            if (reader_version > local_version)
                            {
                                local_version = reader_version;
                                reader_file = (byte[])reader.GetValue("file_buffer");
                            }
                        }
                    }
                }

                if (reader_file != null)
                {
                    // Moves the running file aside first so the new build can be written at the
                    // original path; the catch below moves it back if that write fails.
                    File.Move(path, path + ".old", true);
                    DecompressFile(reader_file, path);
                    using var proc = new Process();
                    proc.StartInfo.FileName = path;
                    // Restarts with the original arguments joined by spaces.
                    proc.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                    // Standard input is redirected so the new process receives the "SERVER"
                    // app-context value; closing it marks the end of that input.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.Start();
                    proc.StandardInput.Write(AppContext.GetData("SERVER"));
                    proc.StandardInput.Close();
                    // Exits so that only the updated instance keeps running.
                    Environment.Exit(0);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                // DecompressFile deletes a partial file on failure, so this restores the previous
                // executable from .old.
                if (!File.Exists(path) && File.Exists(path + ".old"))
                    File.Move(path + ".old", path, true);

                MessageBox.Show(ex.ToString(), "Error");
            }
        }

        private static Assembly? ResolveAssembly(string assemblyName)
        {
            return ResolveAssembly(AssemblyLoadContext.Default, new AssemblyName(assemblyName));
        }

        /// <summary>
        /// Resolving handler, also called directly by Start and Login. It maps a name to
        /// base\file_buffer\Name.dll, and for System satellite assemblies with a culture to
        /// base\file_buffer\&lt;two-letter language&gt;\Name.dll. Unless a debugger is attached, it
        /// downloads the file when the database version info differs from the file on disk, then
        /// loads whatever file exists.
        /// </summary>
        private static Assembly? ResolveAssembly(AssemblyLoadContext alc, AssemblyName assemblyName)
        {
            lock (_syncObject)
            {
                // Non-System resource satellites and PresentationFramework return null at once, so
                // only System satellites reach the culture folder branch below.
                if ((assemblyName.Name.EndsWith(".resources") && !assemblyName.Name.StartsWith("System")) ||
                assemblyName.Name.StartsWith("PresentationFramework"))
                {
                    // Avoid unnecessary lookup for potential satellite resource assemblies.
                    return null;
                }

                string cale;


                cale = Path.Combine(AppContext.BaseDirectory, "file_buffer");
                if (assemblyName.Name.EndsWith(".resources") && !string.IsNullOrWhiteSpace(assemblyName.CultureName))
                    cale = Path.Combine(cale, assemblyName.CultureInfo.TwoLetterISOLanguageName);

                string file = Path.Combine(cale, assemblyName.Name + ".dll");

                if (!Debugger.IsAttached)
                {
                    var db = GetDatabaseFileInfo(assemblyName.Name);
                    // An empty database version means there is no row or the connection was lost,
                    // so the file on disk is used as it is.
                    if (db.Version != string.Empty)
                    {
                        var dc = GetDiscFileInfo(file);
                        // Disk info is all empty when the file is missing, so a missing file
                        // always differs and is downloaded.
                        if (db.Version != dc.Version || db.Culture != dc.Culture || db.PublicKeyToken != dc.PublicKeyToken || db.FileVersion != dc.FileVersion)
                            DownloadFile(assemblyName, file);
                    }
                }

                // Returning null lets the runtime report the load failure.
                if (File.Exists(file))
                    return alc.LoadFromAssemblyPath(file);
            }
            return null;
        }

        /// <summary>
        /// Reads the first dbo.app_versions row for the name. The query always returns an empty
        /// culture, and it derives the public key token in SQL from the blob's first four bytes
        /// through a fixed mapping; NULL becomes empty. Connection-loss errors set conex_pierduta
        /// and end the process, optionally launching EasyRetailReset.exe first. Other errors are
        /// shown, and the partly filled tuple is returned.
        /// </summary>
        private static (string Version, string Culture, string PublicKeyToken, string FileVersion) GetDatabaseFileInfo(string name)
        {
            var atr = (Version: string.Empty, Culture: string.Empty, PublicKeyToken: string.Empty, FileVersion: string.Empty);
            if (conex_pierduta)
                return atr;
            try
            {
                using var conn = new SqlConnection(_saConnectionString.ToString());
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@application_name", name);
                cmd.CommandText = "SELECT versiune, '' as culture, CASE LEFT(file_buffer, 4) WHEN 0xE8856BDD THEN '571A9D7E860788BA' WHEN 0xC7856BDD THEN '571A9D7E860788BA' WHEN 0x3C1FDBC0 THEN '91F5EBC231A22C7A' END as public_key_token, fileversion  FROM dbo.app_versions WHERE (application_name = @application_name)";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows && reader.Read())
                    {
                        atr.Version = reader.GetString(0).Trim();
                        atr.Culture = reader.GetString(1).Trim();
                        atr.PublicKeyToken = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim().ToLower();
                        atr.FileVersion = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                    }
                }
            }
            catch (Exception ex)
            {
                // Matches against the full exception text, including inner exceptions and a
                // Spanish-language server message.
                if (ex.ToString().Contains("Session has been killed") ||
                ex.ToString().Contains("1222-Lock") ||
                ex.ToString().Contains("The DELETE statement conflicted with the REFERENCE constraint") ||
                ex.ToString().Contains("The INSERT statement conflicted with the FOREIGN KEY constraint") ||
                ex.ToString().Contains("Client unable to establish connection.") ||
                ex.ToString().Contains("The server was not found or was not accessible") ||
                ex.ToString().Contains("Error de red u otro error específico de la instancia") ||
                ex.ToString().Contains("An existing connection"))
                {
                    conex_pierduta = true;
                    if (MessageBox.Show($"Legatura cu baza de date nu mai exista!\r\nCele mai probabile motive:\r\n - Calculatorul de server a facut reboot.\r\n - Serviciul SQL a fost restartat.\r\n)\r\n" + Environment.NewLine +
                    $"Doriti sa se deschida din nou aplicatia?",
                    "DraroLio",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    {
                        // Environment.Exit ends the process even when no message loop is running;
                        // OpenApp runs first so the reset tool can start.
                        System.Windows.Forms.Application.ExitThread();
                        System.Windows.Forms.Application.Exit();
                        OpenApp();
                        Environment.Exit(0);
                    }
                    else
                    {
                        System.Windows.Forms.Application.ExitThread();
                        System.Windows.Forms.Application.Exit();
                        Environment.Exit(0);
                    }

                }
                else
                    MessageBox.Show(ex.Message);
            }
            return atr;
        }

        /// <summary>
        /// Starts EasyRetailReset.exe from the startup folder when it exists; otherwise it does
        /// nothing.
        /// </summary>
        public static void OpenApp()
        {
            string caleExe = Application.StartupPath;
            if (File.Exists(ADDBS(caleExe) + "EasyRetailReset.exe"))
            {
                Process.Start(ADDBS(caleExe) + "EasyRetailReset.exe");
            }
        }

        /// <summary>
        /// Trims the path and ensures one trailing backslash, e.g. "C:\App " becomes "C:\App\".
        /// </summary>
        public static string ADDBS(string numeFisier)
        {
            if (!numeFisier.Trim().EndsWith(@"\"))
                return numeFisier.Trim() + @"\";
            else
                return numeFisier.Trim();
        }


        private static (string Version, string Culture, string PublicKeyToken, string FileVersion) GetDiscFileInfo(string file)
        {
            var atr = (Version: string.Empty, Culture: string.Empty, PublicKeyToken: string.Empty, FileVersion: string.Empty);
            if (!File.Exists(file))
                return atr;
            try
            {
                var asmName = AssemblyName.GetAssemblyName(file);
                atr.Version = asmName.Version.ToString();
                if (!string.IsNullOrWhiteSpace(asmName.CultureName))
                    atr.Culture = asmName.CultureInfo.TwoLetterISOLanguageName;
                atr.PublicKeyToken = BitConverter.ToString(asmName.GetPublicKeyToken()).Replace("-", string.Empty).ToLower();
                atr.FileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion.Replace("#", string.Empty).Replace(',', '.');
            }
            catch
            {
            }
            return atr;
        }

        /// <summary>
        /// Fetches the compressed blob that matches the requested name, version, extension, culture
        /// and public key token, creates the target folder if needed and inflates the blob to the
        /// file. It returns false when no row matches.
        /// </summary>
        private static bool DownloadFile(AssemblyName reqAsm, string file)
        {
            // Cod pentru descarcare componenta necesara pentru rulare. 

            using var conn = new SqlConnection(_saConnectionString.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = 0;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT file_buffer FROM dbo.app_versions WHERE (application_name = @application_name) AND (versiune = @versiune) AND (extensie = @extensie) AND (culture = @culture) AND (LOWER(CONVERT(VARCHAR(80), CASE LEFT(file_buffer, 4) WHEN 0xE8856BDD THEN 0x571A9D7E860788BA WHEN 0xC7856BDD THEN 0x571A9D7E860788BA WHEN 0x3C1FDBC0 THEN 0x91F5EBC231A22C7A END, 2)) = @publickeytoken)";

            var b = reqAsm.GetPublicKeyToken();
            string key = b != null ? BitConverter.ToString(b).Replace("-", string.Empty).ToLower() : string.Empty;
            // An assembly without a public key token, or without a version, is queried with a NULL
            // version.
            if (key == string.Empty || reqAsm.Version == null)
                cmd.Parameters.AddWithValue("@versiune", DBNull.Value);
            else
                cmd.Parameters.AddWithValue("@versiune", reqAsm.Version.ToString());
            cmd.Parameters.AddWithValue("@application_name", reqAsm.Name);
            // Extension without its dot, e.g. "dll" for "Name.dll".
            cmd.Parameters.AddWithValue("@extensie", Path.GetExtension(file).Substring(1));
            // Full culture name such as "fr-FR", or empty for a neutral assembly.
            cmd.Parameters.AddWithValue("@culture", reqAsm.CultureInfo?.Name ?? string.Empty);
            cmd.Parameters.AddWithValue("@publickeytoken", key);
            
            var buffer = (byte[])cmd.ExecuteScalar();
            if (buffer != null)
            {
                var dir = Path.GetDirectoryName(file);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                DecompressFile(buffer, file);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inflates raw Deflate data (no zlib or gzip header) over the target file. On failure it
        /// logs the error, deletes the partial file and rethrows.
        /// </summary>
        private static void DecompressFile(byte[] buffer, string file)
        {
            try
            {
                using var stream = new MemoryStream(buffer);
                using (var fileStream = File.Create(file))
                {
                    using var decompressionStream = new DeflateStream(stream, CompressionMode.Decompress);
                    decompressionStream.CopyTo(fileStream);
                }
            }
            catch (Exception ex)
            {
                InvokeShowMsg(string.Empty, $"{ex}");
                // The using block has already closed the file by the time the catch runs, so the
                // file can be deleted here.
                File.Delete(file);
                throw;
            }
        }

        /// <summary>
        /// Appends a title and message to a daily file in the Log folder. The file name is
        /// day-month-year with dashes, because '/' in the pattern takes the culture's separator and
        /// is then replaced. Write errors are ignored, but folder creation sits outside the try.
        /// </summary>
        private static void InvokeShowMsg(string titlu, string mesaj)
        {
            if (!Directory.Exists(caleLog))
                Directory.CreateDirectory(caleLog);

            try
            {
                File.AppendAllText(caleLog + "\\" + DateTime.Now.ToString("dd/MM/yyyy").Replace('/', '-') + ".log", DateTime.Now.ToString("dd MMMM yyyy") + Environment.NewLine + titlu + Environment.NewLine + mesaj + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Shows a splash, loads DraroLio.WindowL and creates DraroLio.DeschideForm from it. It
        /// then calls the form's public Login method through reflection, preferring the (object,
        /// string) overload that also receives the server. The returned string is stored as
        /// cod_interfata, and an empty result or a missing method means failure.
        /// </summary>
        private static bool Login()
        {
            waitForm = new WaitForm();
            _ = Task.Run(() =>
            {
                waitForm.Show();
                System.Windows.Forms.Application.Run(waitForm);
            });

            Assembly? asm = ResolveAssembly("DraroLio.WindowL");
            if (asm == null) throw new Exception("Interfata DraroLio.WindowL nu exista.");

            // Uses the public parameterless constructor, with case-sensitive type lookup.
            using var frm = asm.CreateInstance("DraroLio.DeschideForm", false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, null, null, null) as Form;
            if (frm == null) throw new Exception("Interfata DraroLio.WindowL nu a putut fi afisata.");

            // The splash closes when the login form's window handle is first created.
            frm.HandleCreated += (s, e) => waitForm.Dispose();

            Type t = frm.GetType();
            var loginCuServer = t.GetMethod("Login", [typeof(object), typeof(string)]);
            if (loginCuServer != null)
            {
                object[] param = [frm, _server];
                // The form is passed both as the target and as the first argument.
                cod_interfata = (string)loginCuServer.Invoke(frm, param);
                return cod_interfata != string.Empty;
            }

            var loginFaraServer = t.GetMethod("Login", [typeof(object)]);
            if (loginFaraServer != null)
            {
                object[] param = [frm];
                cod_interfata = (string)loginFaraServer.Invoke(frm, param);
                return cod_interfata != string.Empty;
            }

            return false;
        }
    }
}
