// Inlocuitor pentru SQL Server: asculta pe un port TCP si raspunde clientului SqlClient prin TDS.
// Fiecare baza de date este un fisier SQLite din folderul de date, facut la pornire, daca lipseste,
// din scriptul <baza>.sql de langa program si din randurile de baza <baza>.json (inserate cu parametri).
// Folosire: dotnet SqlServer.dll [port, implicit 1433] [folder de date, implicit date/ langa program]
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SqlServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string date = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "date"));
Directory.CreateDirectory(date);

foreach (string script in Directory.GetFiles(AppContext.BaseDirectory, "*.sql"))
{
    string fisier = Path.Combine(date, Path.GetFileNameWithoutExtension(script) + ".db");
    if (File.Exists(fisier))
        continue;
    using var baza = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fisier, Pooling = false }.ToString());
    baza.Open();
    using var cmd = baza.CreateCommand();
    cmd.CommandText = File.ReadAllText(script);
    cmd.ExecuteNonQuery();

    string randuri = Path.ChangeExtension(script, ".json");
    if (!File.Exists(randuri))
        continue;
    foreach (var tabel in JsonDocument.Parse(File.ReadAllText(randuri)).RootElement.EnumerateObject())
        foreach (var rand in tabel.Value.EnumerateArray())
        {
            using var insert = baza.CreateCommand();
            var coloane = rand.EnumerateObject().Select(c => c.Name).ToList();
            insert.CommandText = $"INSERT INTO {tabel.Name} ({string.Join(", ", coloane)}) VALUES ({string.Join(", ", coloane.Select(c => "@" + c))})";
            foreach (var c in rand.EnumerateObject())
                insert.Parameters.AddWithValue("@" + c.Name, c.Value.ValueKind == JsonValueKind.Number ? c.Value.GetInt64() : c.Value.GetString());
            insert.ExecuteNonQuery();
        }
}

var ascultator = new TcpListener(IPAddress.Loopback, port);
ascultator.Start();
Console.WriteLine($"SqlServer asculta pe 127.0.0.1:{port}, date in {date}");
while (true)
{
    var client = await ascultator.AcceptTcpClientAsync();
    _ = Task.Run(() => new Sesiune(client, date).Ruleaza());
}
