// O instalare de test: o copie proaspata a programului construit, un Xvfb al ei, inlocuitorul de SQL Server pe un
// port liber cu folderul lui de date, si programul pornit cu mono, ca de un utilizator.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroLio.Teste;

internal sealed class Instalare : IDisposable
{
#if DEBUG
    private const string Configuratie = "Debug";
#else
    private const string Configuratie = "Release";
#endif
    public static readonly string Depozit = Radacina(AppContext.BaseDirectory);
    private readonly string radacina = Directory.CreateTempSubdirectory("drarolio-").FullName;
    private readonly Process xvfb;
    private readonly string display;
    private Process? server;

    public string Folder => Path.Combine(radacina, "app");
    public string Date => Path.Combine(radacina, "date");
    public int Port { get; } = PortLiber();

    public Instalare()
    {
        Copiaza(Path.Combine(Depozit, "src", "bin", Configuratie, "net48"), Folder);
        xvfb = Proces("Xvfb", "-displayfd 1 -nolisten tcp -noreset -screen 0 1024x768x24");
        display = ":" + xvfb.StandardOutput.ReadLine();
    }

    public string Log => Path.Combine(Folder, "Log", DateTime.Now.ToString("dd-MM-yyyy") + ".log");

    public void Ini(params string[] servere)
    {
        File.WriteAllText(Path.Combine(Folder, "ApplicationConfig.ini"),
            "[Servere SQL]\r\n" + string.Concat(servere.Select(s => "SERVER=" + s + "\r\n")) + "\r\n[Id]\r\napplication=\r\n");
    }

    public void PornesteServer()
    {
        server = Proces("dotnet", $"\"{Path.Combine(Depozit, "stubs", "SqlServer", "bin", Configuratie, "net10.0", "SqlServer.dll")}\" {Port} \"{Date}\"");
        Assert.Contains("asculta", server.StandardOutput.ReadLine());
    }

    public void OpresteServer()
    {
        server!.Kill();
        server.WaitForExit();
    }

    public Process Porneste()
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "DraroLio.exe")}\"") { WorkingDirectory = Folder };
        start.Environment["DISPLAY"] = display;
        start.Environment["MONO_IOMAP"] = "all";
        return Process.Start(start)!;
    }

    // Asteapta o fereastra vizibila al carei titlu se potriveste expresiei; intoarce id-ul ei sau null.
    public string? Fereastra(string titlu, int secunde = 40)
    {
        for (var sfarsit = DateTime.Now.AddSeconds(secunde); DateTime.Now < sfarsit; Thread.Sleep(250))
        {
            string id = Xdotool($"search --onlyvisible --name \"{titlu}\"").Split('\n')[0].Trim();
            if (id != string.Empty)
                return id;
        }
        return null;
    }

    public void Tasteaza(string fereastra, params string[] taste)
    {
        Xdotool($"windowfocus --sync {fereastra}");
        foreach (string tasta in taste)
            Xdotool(tasta.Length == 1 ? $"type --delay 50 {tasta}" : $"key {tasta}");
    }

    // Asteapta ca logul de azi sa contina textul; intoarce continutul lui.
    public string AsteaptaLog(string text, int secunde = 40)
    {
        for (var sfarsit = DateTime.Now.AddSeconds(secunde); DateTime.Now < sfarsit; Thread.Sleep(250))
            if (File.Exists(Log) && File.ReadAllText(Log).Contains(text))
                return File.ReadAllText(Log);
        return File.Exists(Log) ? File.ReadAllText(Log) : "(fara log)";
    }

    public void Sql(string sql, params (string Nume, object Valoare)[] parametri)
    {
        using var baza = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Date, "AppStore.db"), Pooling = false }.ToString());
        baza.Open();
        using var cmd = baza.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nume, valoare) in parametri)
            cmd.Parameters.AddWithValue(nume, valoare);
        cmd.ExecuteNonQuery();
    }

    // Opreste programele pornite din aceasta instalare (si pe cele pornite de ele), serverul si Xvfb.
    public void OpresteProgramele()
    {
        foreach (var p in Process.GetProcesses())
            try
            {
                if (p.Id != Environment.ProcessId && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Folder))
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            catch (Exception)
            {
            }
    }

    public void Dispose()
    {
        OpresteProgramele();
        if (server is { HasExited: false })
            OpresteServer();
        xvfb.Kill();
        xvfb.WaitForExit();
        Directory.Delete(radacina, true);
    }

    private string Xdotool(string argumente)
    {
        var start = new ProcessStartInfo("xdotool", argumente) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = display;
        using var p = Process.Start(start)!;
        string iesire = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return iesire;
    }

    private static Process Proces(string program, string argumente)
    {
        return Process.Start(new ProcessStartInfo(program, argumente) { RedirectStandardOutput = true })!;
    }

    public static int PortLiber()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static void Copiaza(string sursa, string destinatie)
    {
        foreach (string dir in Directory.GetDirectories(sursa, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(sursa, destinatie));
        Directory.CreateDirectory(destinatie);
        foreach (string fisier in Directory.GetFiles(sursa, "*", SearchOption.AllDirectories))
            File.Copy(fisier, fisier.Replace(sursa, destinatie));
    }

    private static string Radacina(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "src", "DraroLio.csproj")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
