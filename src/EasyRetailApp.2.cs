/*
 * Starts the retail client and carries it through to its main window. It reads candidate servers
 * from an INI file, checks the SQL Server login and build, and replaces its own executable when
 * the database holds a newer build. It then shows a login form loaded from an assembly and opens a
 * main form from an assembly chosen by the code the login returns. Assemblies live in an ASSEMBLY
 * folder beside the program and are rewritten from the DAMASTERELECTRONICE table when their
 * version, culture, token or file version differ from the stored row. Run must come first, because
 * CreateConnection fills _server and _saConnectionString, which every later database call reads.
 */
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace DraroLio
{
    internal class EasyRetailApp
    {
        /// <summary>
        /// Created owned in Start and kept in a static field, so the named mutex stays referenced
        /// and held until the process ends.
        /// </summary>
        static Mutex mutex = null;
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string sClassName, string sAppName);

        /// <summary>
        /// Used by Start to show the main window of an already running instance before it is
        /// brought to the front.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

        /// <summary>
        /// Brings the other instance's window to the foreground after ShowWindowAsync has shown it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SwitchToThisWindow(IntPtr hWnd, bool fUnknown);

        /// <summary>
        /// Splash form that Login shows on a thread-pool thread with its own message loop; it is
        /// disposed when the login form's handle is created, and Start checks IsDisposed to decide
        /// whether to show another.
        /// </summary>
        static WaitForm waitForm = null;
        /// <summary>
        /// Set from the string the login form returns. Start maps it to the main assembly name, and
        /// an empty value makes Start return without opening a main form.
        /// </summary>
        static string cod_interfata = string.Empty;
        /// <summary>
        /// Server name picked by GetServer, already lower-cased, trimmed, and with "(local)" or "."
        /// turned into "localhost"; Login passes it to the login form.
        /// </summary>
        static string _server;
        /// <summary>
        /// Set once GetDatabaseFileInfo recognises a connection failure. From then on that method
        /// returns empty info without querying, so ResolveAssembly loads whatever is on disk.
        /// </summary>
        static bool conex_pierduta = false;
        /// <summary>
        /// Folder under the application base directory where InvokeShowMsg appends one log file per
        /// day.
        /// </summary>
        static string caleLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOG");

        /// <summary>
        /// Lock used by ResolveAssembly, so two resolves cannot compare and rewrite the same file
        /// in the ASSEMBLY folder at the same moment.
        /// </summary>
        static object _syncObject = new object();
        /// <summary>
        /// Connection settings for the Nexus database, built once in CreateConnection and read by
        /// the update check, the startup checks and every assembly lookup.
        /// </summary>
        private static SqlConnectionStringBuilder _saConnectionString;

        /// <summary>
        /// Registers ResolveAssembly on the default load context's Resolving event. Any assembly
        /// the runtime cannot find by normal probing, such as a dependency of NxAPV, is then looked
        /// up in the ASSEMBLY folder and refreshed from the database first.
        /// </summary>
        static EasyRetailApp()
        {
            AssemblyLoadContext.Default.Resolving += ResolveAssembly;
        }

        /// <summary>
        /// Entry point. CreateConnection must run before Start because Start reads
        /// _saConnectionString; any exception from either is shown in a message box and Run
        /// returns.
        /// </summary>
        public static void Run()
        {
            try
            {
                CreateConnection();
                Start();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Fails early if Settings.ini is missing, even though only Start reads it. GetServer can
        /// also throw when no configured server answers, and that exception goes up to Run.
        /// </summary>
        static void CreateConnection()
        {
            if (!File.Exists(Path.Combine(System.Windows.Forms.Application.StartupPath, "Settings.ini")))
                throw new System.Exception("Nu s-a gasit fisierul de configurare aplicatiei(Settings.ini)!");

            _server = GetServer();

            // MultipleActiveResultSets is on so a single connection can keep several open readers.
            // TrustServerCertificate lets an encrypted session start without validating the server
            // certificate chain.
            _saConnectionString = new SqlConnectionStringBuilder()
            {
                IntegratedSecurity = false,
                MultipleActiveResultSets = true,
                PersistSecurityInfo = false,
                DataSource = _server,
                InitialCatalog = "Nexus",
                ApplicationName = "EasyRetail",
                UserID = "sa",
                Password = "1",
                TrustServerCertificate = true
            };
        }

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// Returns the raw entries of one INI section, or an empty array when the read fails. The
        /// section is read through the ANSI API into a 4096-byte buffer, so a longer section is cut
        /// short.
        /// </summary>
        public static string[] GetIniStrings(string iniFile, string section)
        {
            string[] returnedStrings = new string[0];
            try
            {
                byte[] buffer = new byte[4096];
                // The buffer holds null-separated entries followed by an extra null, and the
                // return value counts all but that last null. For "a=1\0b=2\0\0" it returns 8, so
                // dropping one more character and splitting on '\0' yields ["a=1","b=2"].
                int bufLen = GetPrivateProfileSection(section, buffer, buffer.Length, iniFile);
                // A missing or empty section gives bufLen 0, so the count of -1 makes GetString
                // throw; the empty catch then leaves the empty array as the result.
                returnedStrings = Encoding.ASCII.GetString(buffer, 0, bufLen - 1).Split('\0');
            }
            catch { }
            return returnedStrings;
        }



        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll")]
        static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Picks the SQL Server to use from the DATASOURCE entries in EasyRetail.ini. A single
        /// entry is returned without being tested. With several entries, each is tried in file
        /// order and the first that opens a connection wins. With none, or when none connects, it
        /// throws "Conexiune nereusita!".
        /// </summary>
        public static string GetServer()
        {
            string server;
            string result = string.Empty;
            try
            {
                // The probe connects to master, since it only needs the login to succeed on that
                // server.
                var saConnection = new SqlConnectionStringBuilder();
                saConnection.IntegratedSecurity = false;
                saConnection.PersistSecurityInfo = false;
                saConnection.InitialCatalog = "master";
                saConnection.UserID = "sa";
                saConnection.Password = "1";
                saConnection.ApplicationName = "EasyRetail";
                saConnection.TrustServerCertificate = true;

                string[] dataSources = GetIniStrings(Application.StartupPath + "\\EasyRetail.ini", "EasyRetail");
                // Keeps entries starting with "DATASOURCE: " in any case and cuts each at the
                // first ';'. The two marker strings are removed, and the text is upper-cased
                // before the prefix is removed so the prefix matches whatever case the file uses.
                // For example, "DataSource: (local);x" becomes "(LOCAL)", and the later
                // lower-casing turns it into "(local)" and then "localhost".
                dataSources = dataSources.Where(x => x.StartsWith("DATASOURCE: ", StringComparison.OrdinalIgnoreCase))
                             .Select(x => x.Split(';')[0])
                             .Select(x => x.Replace("Umple1«", string.Empty).Replace("Umple2«", string.Empty).ToUpper().Replace("DATASOURCE: ", string.Empty))
                             .ToArray();

                // With one candidate there is nothing to choose between, so no test connection is
                // made and an unreachable server only shows up at the first real query.
                if (dataSources.Count() == 1)
                {
                    server = dataSources[0].ToLower().Trim();
                    if (server == "(local)" || server == ".")
                        server = "localhost";
                    return result = server;
                }

                bool bConexReusita = false;
                server = string.Empty;
                foreach (var dataServer in dataSources)
                {
                    server = dataServer.ToLower().Trim();
                    if (server == "(local)" || server == ".")
                        server = "localhost";
                    saConnection.DataSource = server;
                    // A three-second timeout keeps each unreachable candidate from stalling
                    // startup for the default fifteen seconds.
                    saConnection.ConnectTimeout = 3;
                    // Declared inside the loop, so each candidate's connection is disposed at the
                    // end of its own iteration, including after continue or break.
                    using var conexiune = new SqlConnection(saConnection.ToString());
                    try
                    {
                        conexiune.Open();
                        result = server;
                        bConexReusita = true;
                        break;
                    }
                    catch { continue; }
                    finally { conexiune.Close(); }
                }
                if (!bConexReusita)
                    throw new Exception("Conexiune nereusita!");
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Runs the client in a fixed order: a single-instance check per store code, then thread
        /// culture, server checks, self-update and login, and finally the main form's message loop.
        /// Any exception along the way ends in a message box.
        /// </summary>
        static void Start()
        {
            try
            {
                if (!File.Exists(Path.Combine(System.Windows.Forms.Application.StartupPath, "Settings.ini")))
                    throw new System.Exception("Nu s-a gasit fisierul de configurare aplicatiei(Settings.ini)!");

                var str = new System.Text.StringBuilder(255);
                // An empty default means a missing cod_magazin gives the plain mutex name
                // "EasyRetail", shared by every installation without a store code.
                GetPrivateProfileString("Setari", "cod_magazin", string.Empty, str, 255, Path.Combine(System.Windows.Forms.Application.StartupPath, "Settings.ini"));
                string eco = str.ToString().Trim();

                string mutexId = "EasyRetail" + eco;

                // createdNew is false when another process already owns a mutex of this name. In
                // that case the first other process named EasyRetail has its main window shown and
                // focused, and this process returns without opening anything.
                mutex = new Mutex(true, mutexId, out bool createdNew);
                if (!createdNew)
                {
                    Process[] proc = Process.GetProcessesByName("EasyRetail").Where(p => p.Id != Process.GetCurrentProcess().Id).ToArray();
                    if (proc.Length > 0)
                    {
                        IntPtr hWnd = proc[0].MainWindowHandle;
                        ShowWindowAsync(new HandleRef(null, hWnd), 9);
                        SwitchToThisWindow(hWnd, true);
                    }
                    return;
                }

                // Visual styles and text rendering must be set before the first window is created,
                // which happens below in Login.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Based on ro-RO, with explicit Romanian names and separators. The month arrays
                // have the thirteen entries DateTimeFormatInfo requires, the last one empty. With
                // these settings 1234.5 formatted as "N2" gives "1.234,50", and the short date
                // uses day/month/year with '/'.
                CultureInfo culture = new CultureInfo("ro-RO");
                DateTimeFormatInfo format = new DateTimeFormatInfo();
                format.DateSeparator = "/";
                format.ShortDatePattern = "dd/MM/yyyy";
                format.ShortTimePattern = "HH:mm";
                format.LongDatePattern = "dddd, d MMMM, yyyy";
                format.LongTimePattern = "HH:mm:ss";
                format.AMDesignator = "AM";
                format.PMDesignator = "PM";
                format.AbbreviatedDayNames = new string[] { "D", "L", "Ma", "Mi", "J", "V", "S" };
                format.DayNames = new string[] { "Duminică", "Luni", "Marţi", "Miercuri", "Joi", "Vineri", "Sîmbătă" };
                format.AbbreviatedMonthNames = new string[] { "Ian", "Feb", "Mar", "Apr", "Mai", "Iun", "Iul", "Aug", "Sep", "Oct", "Noi", "Dec", "" };
                format.MonthNames = new string[] { "Ianuarie", "Februarie", "Martie", "Aprilie", "Mai", "Iunie", "Iulie", "August", "Septembrie", "Octombrie", "Noembrie", "Decembrie", "" };
                format.FirstDayOfWeek = DayOfWeek.Monday;
                culture.DateTimeFormat = format;
                culture.NumberFormat.NumberDecimalSeparator = ",";
                culture.NumberFormat.NumberGroupSeparator = ".";
                culture.NumberFormat.CurrencyDecimalSeparator = ",";
                culture.NumberFormat.CurrencyGroupSeparator = ".";
                // The culture is set on the current thread only, which is the thread that later
                // runs the main form's message loop.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;

                // The server checks run before the update, so an unsupported server or a missing
                // admin login stops startup before any file is replaced.
                VerificareExecutie(_saConnectionString.ConnectionString);

                // When a newer build is found, this call starts it and ends the current process,
                // so nothing below runs.
                ActualizeazaExecutabil();

                // A failed or cancelled login returns here; the mutex stays held until the process
                // exits.
                if (!Login())
                    return;
                // A second splash is shown on another message-loop thread only when the one from
                // Login has already been disposed; it bridges the gap until the main form's handle
                // exists.
                WaitForm waitForm = new WaitForm();
                if (EasyRetailApp.waitForm == null || EasyRetailApp.waitForm.IsDisposed)
                {
                    waitForm = new WaitForm();
                    Task.Run(() =>
                    {
                        waitForm.Show();
                        System.Windows.Forms.Application.Run(waitForm);
                    });
                }

                string assemblyName = string.Empty;
                // "17" and "NRM" both map to NxNRM, "CI" to NxIFC and "PA" to NxPAV. The AC*, AT*
                // and "01" codes, and any unknown code, fall to NxAPV.
                switch (cod_interfata)
                {
                    case "01":
                    case "AC2":
                    case "AC3":
                    case "AC4":
                    case "AT1":
                    case "AT2":
                        assemblyName = "NxAPV"; break;
                    case "17":
                        assemblyName = "NxNRM"; break;
                    case "NRM":
                        assemblyName = "NxNRM"; break;
                    case "CI":
                        assemblyName = "NxIFC"; break;
                    case "PA":
                        assemblyName = "NxPAV"; break;
                    default:
                        assemblyName = "NxAPV"; break;
                }

                // Goes through the same refresh-then-load path as runtime resolves. A null result
                // means the DLL is neither on disk nor downloadable.
                Assembly assemblyInterfata = ResolveAssembly(assemblyName);
                if (assemblyInterfata == null)
                {
                    throw new Exception($"Nu s-au găsit fișierele aplicației {assemblyName} pe disc sau în baza de date!\n");
                }

                // The main assembly must contain a type named after the assembly plus ".MainForm"
                // that derives from Form and has a parameterless constructor; otherwise the
                // as-cast leaves null.
                var form = assemblyInterfata.CreateInstance($"{assemblyName}.MainForm") as Form;
                if (form == null)
                    throw new Exception($"{assemblyName}.MainForm: nu s-a găsit clasa principală!");

                // The splash is disposed as soon as the main form gets its window handle, so it
                // disappears when the main window appears.
                if (EasyRetailApp.waitForm != null && !EasyRetailApp.waitForm.IsDisposed)
                    form.HandleCreated += new EventHandler((s, e) =>
                    {
                        EasyRetailApp.waitForm.Dispose();
                    });
                if (waitForm != null && !waitForm.IsDisposed)
                    form.HandleCreated += new EventHandler((s, e) =>
                    {
                        waitForm.Dispose();
                    });
                // Blocks until the main form closes, which ends the application.
                System.Windows.Forms.Application.Run(form);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a master connection string for the given credentials, trimming both. Pooling and
        /// reconnection retries are off, so every open is a fresh login attempt that fails after
        /// the given timeout.
        /// </summary>
        internal static string GetConnectionString(string server, string utiliz, string parola, int timeout = 15)
        {
            return new SqlConnectionStringBuilder()
            {
                ApplicationName = "EasyRetail",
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
            }.ConnectionString;
        }

        /// <summary>
        /// Each check opens its own connection and throws on failure. The first check to fail stops
        /// the rest, and its message reaches the catch in Start.
        /// </summary>
        static void VerificareExecutie(string connectionString)
        {
            VerificareActualizare(connectionString);
            VerificareVersiuneServer(connectionString);
            VerificareSIDAdmin(connectionString);
        }

        /// <summary>
        /// Refuses to run while a SQL login named sa_upd exists. ExecuteScalar returns null when
        /// the query finds no row, which lets execution continue.
        /// </summary>
        static void VerificareActualizare(string connectionString)
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"SELECT [name] FROM [sys].[sql_logins] WHERE [name] = 'sa_upd'";
                var result = cmd.ExecuteScalar();
                if (result != null)
                    throw new Exception("[EasyRetail] -> Pentru actualizare, programele trebuie executate cu drepturi de administrator!");
            }
        }

        /// <summary>
        /// In SQL Server the built-in administrator login has sid 0x01, so a missing row means that
        /// login is not visible to the connected user.
        /// </summary>
        static void VerificareSIDAdmin(string connectionString)
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"SELECT TOP 1 SUSER_NAME(sid), sid from sys.syslogins WHERE sid=0x01";
                var result = cmd.ExecuteScalar();
                if (result == null)
                    throw new Exception("[EasyRetail] -> Nu s-au găsit drepturile de administrator pentru actualizarea programelor!");
            }
        }

        /// <summary>
        /// ProductBuildReal comes back as an integer inside sql_variant. A non-integer value makes
        /// the as-cast yield null, and a null or a value below 22000000 is rejected; for example,
        /// 15000000 throws with that number in the message.
        /// </summary>
        static void VerificareVersiuneServer(string connectionString)
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"SELECT SERVERPROPERTY('ProductBuildReal')";
                var result = cmd.ExecuteScalar() as int?;
                if (result == null || result < 22000000)
                    throw new Exception($"Versiunea serverului {result} nu este suportată! Vă rugăm verificați prerechizitele pentru instalul programului!");
            }
        }

        /// <summary>
        /// Same database lookup and file swap as ActualizeazaExecutabil, but it relaunches the new
        /// build through the shell from the base directory without passing anything on standard
        /// input, and then kills the current process.
        /// </summary>
        static void _ActualizeazaExecutabil()
        {
            if (Debugger.IsAttached)
                return;

            string executableFile = Process.GetCurrentProcess().MainModule.FileName;
            try
            {
                AssemblyName reqAsm = Assembly.GetExecutingAssembly().GetName();

                Version aVersion = reqAsm.Version;

                byte[] aBuffer = null;
                using var connection = new SqlConnection(_saConnectionString.ConnectionString);
                {
                    connection.Open();
                    using var sqlCommand = connection.CreateCommand();
                    {
                        sqlCommand.CommandTimeout = 0;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.CommandText = "SELECT ASSEMBLY_VERSION, ASSEMBLY FROM [dbo].[DAMASTERELECTRONICE] WHERE LTRIM(RTRIM(UPPER(ASSEMBLY_NAME))) = LTRIM(RTRIM(UPPER(@ASSEMBLY_NAME))) ";
                        sqlCommand.Parameters.Add(new SqlParameter("ASSEMBLY_NAME", reqAsm.Name));
                        sqlCommand.Parameters.Add(new SqlParameter("ASSEMBLY_VERSION", aVersion.ToString()));
                        using var reader = sqlCommand.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var versiune = Version.Parse(reader.GetString("ASSEMBLY_VERSION"));
                                if (versiune > aVersion)
                                {
                                    aVersion = versiune;
                                    aBuffer = (byte[])reader.GetValue("ASSEMBLY");
                                }
                            }
                        }
                    }
                }
                if (aBuffer != null)
                {
                    File.Move(executableFile, executableFile + ".old", true);
                    DecompressFile(aBuffer, executableFile);
                    using var MyProcess = new Process();
                    MyProcess.StartInfo.FileName = executableFile;
                    MyProcess.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                    MyProcess.StartInfo.WorkingDirectory = AppContext.BaseDirectory;
                    MyProcess.StartInfo.UseShellExecute = true;
                    MyProcess.Start();
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                if (!File.Exists(executableFile) && File.Exists(executableFile + ".old"))
                    File.Move(executableFile + ".old", executableFile, true);
                MessageBox.Show(ex.ToString(), "Eroare la actualizare");
            }
        }

        /// <summary>
        /// Replaces the running executable with the highest build stored for this assembly name
        /// when that build is newer, restarts it with the same arguments, and exits. Under a
        /// debugger it does nothing. An UnauthorizedAccessException is ignored so the current build
        /// keeps running; any other error restores the old file if the new one is missing and shows
        /// the error.
        /// </summary>
        static void ActualizeazaExecutabil()
        {
            if (Debugger.IsAttached)
                return;

            string executableFile = Environment.ProcessPath;
            // Removes the copy left by the previous update. File.Delete does nothing when the file
            // is absent.
            File.Delete(executableFile + ".old");
            try
            {
                AssemblyName reqAsm = Assembly.GetExecutingAssembly().GetName();

                Version aVersion = reqAsm.Version;

                byte[] aBuffer = null;
                using var connection = new SqlConnection(_saConnectionString.ConnectionString);
                {
                    connection.Open();
                    using var sqlCommand = connection.CreateCommand();
                    {
                        sqlCommand.CommandTimeout = 0;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.CommandText = "SELECT ASSEMBLY_VERSION, ASSEMBLY FROM [dbo].[DAMASTERELECTRONICE] WHERE LTRIM(RTRIM(UPPER(ASSEMBLY_NAME))) = LTRIM(RTRIM(UPPER(@ASSEMBLY_NAME))) ";
                        sqlCommand.Parameters.Add(new SqlParameter("ASSEMBLY_NAME", reqAsm.Name));
                        sqlCommand.Parameters.Add(new SqlParameter("ASSEMBLY_VERSION", aVersion.ToString()));
                        using var reader = sqlCommand.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var versiune = Version.Parse(reader.GetString("ASSEMBLY_VERSION"));
                                if (versiune > aVersion)
                                {
                                    aVersion = versiune;
                                    aBuffer = (byte[])reader.GetValue("ASSEMBLY");
                                }
                            }
                        }
                    }
                }
                if (aBuffer != null)
                {
                    // The running file is moved aside to ".old" so the new build can be written at
                    // the original path. DecompressFile deletes a half-written file, which lets
                    // the catch move ".old" back.
                    File.Move(executableFile, executableFile + ".old", true);
                    DecompressFile(aBuffer, executableFile);
                    using var MyProcess = new Process();
                    MyProcess.StartInfo.FileName = executableFile;
                    MyProcess.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                    MyProcess.StartInfo.UseShellExecute = false;
                    // The new process gets the AppContext value "SECURITATE" on its standard
                    // input, and the input is closed right after, before this process exits with
                    // code 0.
                    MyProcess.StartInfo.RedirectStandardInput = true;
                    MyProcess.Start();
                    MyProcess.StandardInput.Write(AppContext.GetData("SECURITATE"));
                    MyProcess.StandardInput.Close();
                    Environment.Exit(0);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                if (!File.Exists(executableFile) && File.Exists(executableFile + ".old"))
                    File.Move(executableFile + ".old", executableFile, true);
                MessageBox.Show(ex.ToString(), "Eroare la actualizare");
            }
        }


        /// <summary>
        /// Convenience overload for Start and Login that resolves a plain name in the default load
        /// context.
        /// </summary>
        private static Assembly ResolveAssembly(string assemblyName)
        {
            return ResolveAssembly(AssemblyLoadContext.Default, new AssemblyName(assemblyName));
        }

        /// <summary>
        /// Returns the assembly loaded from the ASSEMBLY folder after refreshing the file from the
        /// database when its metadata differs, or null when no file is there. Satellite resources
        /// of non-Nx assemblies and System.Private.CoreLib are left to the runtime by returning
        /// null at once.
        /// </summary>
        private static Assembly ResolveAssembly(AssemblyLoadContext alc, AssemblyName assemblyName)
        {
            lock (_syncObject)
            {
                if ((assemblyName.Name.EndsWith(".resources") && !assemblyName.Name.StartsWith("Nx")) || assemblyName.Name.StartsWith("System.Private.CoreLib"))
                    return null;

                var path = Path.Combine(AppContext.BaseDirectory, "ASSEMBLY");
                // Satellite assemblies go into a two-letter culture subfolder; for example,
                // NxAPV.resources for ro-RO maps to ASSEMBLY\ro\NxAPV.resources.dll.
                if (assemblyName.Name.EndsWith(".resources") && !string.IsNullOrWhiteSpace(assemblyName.CultureName))
                    path = Path.Combine(path, assemblyName.CultureInfo.TwoLetterISOLanguageName);

                string file = Path.Combine(path, assemblyName.Name + ".dll");
                if (!Debugger.IsAttached)
                {
                    var baseInfo = GetDatabaseFileInfo(assemblyName.Name);
                    // An empty database version means no matching row or a lost connection, so the
                    // disk file is used as it is. A missing disk file yields empty disc info,
                    // which differs from any row and triggers a download.
                    if (baseInfo.assemblyVersion != string.Empty)
                    {
                        var discInfo = GetDiscFileInfo(file);
                        // Any difference triggers a download, whether the stored build is newer or
                        // older; the four compared values are normalised in GetDatabaseFileInfo
                        // and GetDiscFileInfo so that equal builds compare equal.
                        if (baseInfo.assemblyVersion != discInfo.assemblyVersion || baseInfo.assemblyCulture != discInfo.assemblyCulture || baseInfo.assemblyPublicKeyToken != discInfo.assemblyPublicKeyToken || baseInfo.fileVersion != discInfo.fileVersion)
                            DownloadFile(assemblyName, file);
                    }
                }

                if (File.Exists(file))
                    return alc.LoadFromAssemblyPath(file);
            }
            return null;
        }

        /// <summary>
        /// Reads the metadata of the first row matching the name, trimmed and normalised to the
        /// form GetDiscFileInfo produces. It returns all empty strings when there is no row, after
        /// a recognised connection loss, or on any other error.
        /// </summary>
        static (string assemblyVersion, string assemblyCulture, string assemblyPublicKeyToken, string fileVersion) GetDatabaseFileInfo(string name)
        {
            var result = (assemblyVersion: string.Empty, assemblyCulture: string.Empty, assemblyPublicKeyToken: string.Empty, fileVersion: string.Empty);
            if (conex_pierduta)
            {
                return result;
            }
            try
            {
                using var connection = new SqlConnection(_saConnectionString.ToString());
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("ASSEMBLY_NAME", name);
                cmd.CommandText = "SELECT ASSEMBLY_VERSION, ASSEMBLY_CULTURE, ASSEMBLY_PUBLICKEYTOKEN, ASSEMBLY_FILEVERSION" +
                                  " FROM [dbo].[DAMASTERELECTRONICE]" +
                                  " WHERE LTRIM(RTRIM(UPPER(ASSEMBLY_NAME))) = LTRIM(RTRIM(UPPER(@ASSEMBLY_NAME)))";
                using var reader = cmd.ExecuteReader();
                if (reader.HasRows && reader.Read())
                {
                    result.assemblyVersion = reader.GetString(0).Trim();
                    result.assemblyCulture = reader.GetString(1).Trim();
                    // The token is lower-cased to match the lowercase hex GetDiscFileInfo builds;
                    // the file version is not trimmed, so it must match exactly.
                    result.assemblyPublicKeyToken = reader.GetString(2).Trim().ToLower();
                    result.fileVersion = reader.GetString(3);
                }
            }
            catch (Exception ex)
            {
                // Connection failures are recognised only by text in the exception. For these, the
                // user can restart the launcher through OpenApp or quit; either way the process
                // exits here. Other errors show only the message, and the empty result makes
                // ResolveAssembly use the disk file.
                if (ex.ToString().Contains("The wait operation timed out")
                     || ex.ToString().Contains("The server was not found or was not accessible.")
                     || ex.ToString().Contains("The login is from an untrusted domain and cannot be used with Windows authentication")
                     || ex.ToString().Contains("Cannot open database")
                     || ex.ToString().Contains("initial Catalog")
                     || ex.ToString().Contains("Login failed for user '<token-identified principal>")
                     || ex.ToString().Contains("Client with IP address")
                     || ex.ToString().Contains("Cannot connect to"))
                {
                    conex_pierduta = true;
                    if (System.Windows.Forms.MessageBox.Show("Pierdut conexiunea cu serverul!" + Environment.NewLine + "Se reîncearcă reconectarea?", "Pierdut conexiunea cu serverul!", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
                    {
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
                    System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Starts AplicatieEasyRetail.exe from the startup folder if it exists, and does nothing
        /// otherwise.
        /// </summary>
        public static void OpenApp()
        {
            var startupPath = Application.StartupPath;
            if (System.IO.File.Exists(ADDBS(startupPath) + "AplicatieEasyRetail.exe"))
            {
                Process.Start(ADDBS(startupPath) + "AplicatieEasyRetail.exe");
            }
        }

        /// <summary>
        /// Trims the path and makes sure it ends in exactly the one backslash it adds: " C:\App "
        /// becomes "C:\App\", "C:\App\" stays the same, and an empty string becomes "\".
        /// </summary>
        public static string ADDBS(string numeFisier)
        {
            if (!numeFisier.Trim().EndsWith("\\"))
                return numeFisier.Trim() + "\\";
            return numeFisier.Trim();
        }

        /// <summary>
        /// Reads the same four values from a DLL on disk, in the same format as
        /// GetDatabaseFileInfo. A missing file gives all empty strings, and a read that fails
        /// partway leaves the fields not yet set empty; either way the result differs from a stored
        /// row and triggers a download.
        /// </summary>
        static (string assemblyVersion, string assemblyCulture, string assemblyPublicKeyToken, string fileVersion) GetDiscFileInfo(string file)
        {
            var result = (assemblyVersion: string.Empty, assemblyCulture: string.Empty, assemblyPublicKeyToken: string.Empty, fileVersion: string.Empty);
            if (!File.Exists(file))
                return result;
            try
            {
                var asmName = AssemblyName.GetAssemblyName(file);
                result.assemblyVersion = asmName.Version.ToString();
                if (!string.IsNullOrWhiteSpace(asmName.CultureName))
                    result.assemblyCulture = asmName.CultureInfo.TwoLetterISOLanguageName;
                // The token bytes become lowercase hex without separators; the bytes B7 7A give
                // "b77a".
                result.assemblyPublicKeyToken = BitConverter.ToString(asmName.GetPublicKeyToken()).Replace("-", string.Empty).ToLower();
                result.fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion.Replace("Umple2«", string.Empty).Replace(',', '.');
            }
            catch { }
            return result;
        }

        [SuppressMessage("Security", "CA5351:Do Not Use Broken Cryptographic Algorithms")]
        static bool DownloadFile(AssemblyName reqAsm, string file)
        {
            using var connection = new SqlConnection(_saConnectionString.ToString());
            try
            {
                connection.Open();
                using var sqlCommand = connection.CreateCommand();
                {
                    sqlCommand.CommandTimeout = 0;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT ASSEMBLY FROM [dbo].[DAMASTERELECTRONICE] WHERE ASSEMBLY_CULTURE = @ASSEMBLY_CULTURE AND ASSEMBLY_PUBLICKEYTOKEN = @ASSEMBLY_PUBLICKEYTOKEN AND ASSEMBLY_VERSION = @ASSEMBLY_VERSION AND LTRIM(RTRIM(UPPER(ASSEMBLY_NAME))) = LTRIM(RTRIM(UPPER(@ASSEMBLY_NAME)))";
                    byte[] amsTok = reqAsm.GetPublicKeyToken();
                    // A missing token becomes an empty string, matching rows stored without a
                    // token.
                    string sToken = amsTok != null ? BitConverter.ToString(amsTok).Replace("-", string.Empty).ToLower() : string.Empty;
                    if (sToken == string.Empty || reqAsm.Version == null)
                        sqlCommand.Parameters.AddWithValue("ASSEMBLY_VERSION", DBNull.Value);
                    else
                        sqlCommand.Parameters.AddWithValue("ASSEMBLY_VERSION", reqAsm.Version.ToString());
                    sqlCommand.Parameters.AddWithValue("ASSEMBLY_NAME", reqAsm.Name);
                    sqlCommand.Parameters.AddWithValue("ASSEMBLY_TYPE", Path.GetExtension(file).Substring(1));
                    sqlCommand.Parameters.AddWithValue("ASSEMBLY_CULTURE", reqAsm.CultureInfo?.Name ?? string.Empty);
                    sqlCommand.Parameters.AddWithValue("ASSEMBLY_PUBLICKEYTOKEN", sToken);

                    var aBuffer = (byte[])sqlCommand.ExecuteScalar();
                    if (aBuffer != null)
                    {
                        string dir = Path.GetDirectoryName(file);
                        // Satellite culture folders such as ASSEMBLY\ro may not exist yet on a
                        // first download.
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        DecompressFile(aBuffer, file);
                        return true;
                    }
                }
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Inflates a raw Deflate stream, without a zlib or gzip header, into the target file,
        /// overwriting it. On failure the error is logged and the partial file deleted before the
        /// exception is rethrown.
        /// </summary>
        static void DecompressFile(byte[] buffer, string file)
        {
            try
            {
                using var ms = new MemoryStream(buffer);
                using (Stream outFile = File.Create(file))
                using (var inFile = new DeflateStream(ms, CompressionMode.Decompress))
                    inFile.CopyTo(outFile);
            }
            catch (Exception ex)
            {
                // The catch sits outside the using blocks, so both streams are already closed here
                // and File.Delete is not blocked by an open handle.
                InvokeShowMsg(string.Empty, $"{ex}");
                File.Delete(file);
                throw;
            }
        }

        /// <summary>
        /// Despite its name it shows nothing: it appends a title and message, with the current long
        /// date, to a log file named by day-month-year in the LOG folder. Write errors are ignored,
        /// but a failure to create the folder is not caught.
        /// </summary>
        static void InvokeShowMsg(string titlu, string mesaj)
        {
            if (!System.IO.Directory.Exists(caleLog))
                System.IO.Directory.CreateDirectory(caleLog);

            try
            {
                System.IO.File.AppendAllText(caleLog + "\\" + DateTime.Now.ToString("dd/MM/yyyy").Replace('/', '-') + ".log", DateTime.Now.ToString("dddd, d MMMM, yyyy") + Environment.NewLine + titlu + Environment.NewLine + mesaj + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Shows a splash, loads NxLoginForm, and calls its LoginForm method through reflection.
        /// The two-argument overload, which also receives the server name, is preferred over the
        /// one-argument overload. The returned string becomes cod_interfata, and an empty string or
        /// the absence of both overloads means the login failed. The login form is disposed when
        /// Login returns.
        /// </summary>
        static bool Login()
        {
            waitForm = new WaitForm();
            Task.Run(() =>
            {
                waitForm.Show();
                System.Windows.Forms.Application.Run(waitForm);
            });

            var reqAsm = ResolveAssembly("NxLoginForm");
            if (reqAsm == null)
                throw new Exception("Nu s-a găsit dll-ul aferent Login-ului!");
            using var pForm = reqAsm.CreateInstance("NxLoginForm.LoginForm") as Form;
            if (pForm == null)
                throw new Exception("Nu s-a găsit clasa aferentă Login-ului!");

            // The splash closes when the login window's handle is created.
            pForm.HandleCreated += new EventHandler((s, e) =>
            {
                waitForm.Dispose();
            });

            Type type = pForm.GetType();
            var method = type.GetMethod("LoginForm", new Type[] { typeof(object), typeof(string) });
            if (method != null)
            {
                var parameters = new object[] { pForm, _server };
                cod_interfata = (string)method.Invoke(pForm, parameters);
                return cod_interfata != string.Empty;
            }
            method = type.GetMethod("LoginForm", new Type[] { typeof(object) });
            if (method != null)
            {
                var parameters = new object[] { pForm };
                cod_interfata = (string)method.Invoke(pForm, parameters);
                return cod_interfata != string.Empty;
            }
            return false;
        }
    }
}
