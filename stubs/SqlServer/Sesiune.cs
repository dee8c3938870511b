// O conexiune TDS a inlocuitorului de SQL Server: partea din protocol pe care o foloseste System.Data.SqlClient
// din Mono: PRELOGIN, LOGIN7, loturi SQL si RPC sp_executesql, raspunsuri COLMETADATA/ROW/DONE si ERROR.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer;

/// <summary>
/// Serves one client connection. Ruleaza reads whole TDS messages and dispatches them by type.
/// Login opens the SQLite file named by the requested database. Batches and sp_executesql calls go
/// through TSql, and each reply is built in memory and then split into packets of the size Login
/// accepted. The open database and the packet size are state that Login sets for all later
/// requests. The loop ends only when a read fails, for example when the client closes the socket.
/// </summary>
internal sealed class Sesiune(TcpClient client, string date)
{
    private static readonly byte[] Colatie = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly NetworkStream flux = client.GetStream();
    private SqliteConnection? baza;
    private int marimePachet = 4096;

    public void Ruleaza()
    {
        try
        {
            while (CitesteMesaj() is var (tip, mesaj))
            {
                // A message of any other type, such as an attention, is read and dropped without a
                // reply, unlike SQL Server.
                switch (tip)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(mesaj); break;
                    case 0x01: Executa(Encoding.Unicode.GetString(mesaj, Antete(mesaj), mesaj.Length - Antete(mesaj)), [], false); break;
                    case 0x03: Rpc(mesaj); break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            baza?.Dispose();
            client.Dispose();
        }
    }

    private (int, byte[]) CitesteMesaj()
    {
        var mesaj = new MemoryStream();
        var antet = new byte[8];
        do
        {
            flux.ReadExactly(antet);
            var continut = new byte[(antet[2] << 8 | antet[3]) - 8];
            flux.ReadExactly(continut);
            mesaj.Write(continut);
        } while ((antet[1] & 0x01) == 0);
        return (antet[0], mesaj.ToArray());
    }

    private void Trimite(Action<BinaryWriter> scrie)
    {
        var ms = new MemoryStream();
        scrie(new BinaryWriter(ms, Encoding.Unicode));
        byte[] octeti = ms.ToArray();
        int pas = marimePachet - 8, id = 1;
        for (int pos = 0; pos == 0 || pos < octeti.Length; pos += pas)
        {
            int n = Math.Min(pas, octeti.Length - pos);
            var pachet = new byte[n + 8];
            pachet[0] = 0x04;
            pachet[1] = (byte)(pos + n >= octeti.Length ? 0x01 : 0x00);
            pachet[2] = (byte)((n + 8) >> 8);
            pachet[3] = (byte)(n + 8);
            pachet[6] = (byte)id++;
            Array.Copy(octeti, pos, pachet, 8, n);
            flux.Write(pachet);
        }
    }

    private void Prelogin()
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT = 0, THREADID, MARS = 0
        byte[][] optiuni = [[11, 0, 0x0C, 0x38, 0, 0], [2], [0], [0, 0, 0, 0], [0]];
        Trimite(w =>
        {
            int pozitie = optiuni.Length * 5 + 1;
            for (int i = 0; i < optiuni.Length; i++)
            {
                w.Write((byte)i);
                w.Write(BigEndian(pozitie));
                w.Write(BigEndian(optiuni[i].Length));
                pozitie += optiuni[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in optiuni)
                w.Write(o);
        });
    }

    private void Login(byte[] m)
    {
        marimePachet = BitConverter.ToInt32(m, 8);
        string nume = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        // Unlike SQL Server, the user name and password are never checked, and an empty database
        // name opens master rather than a login's default database.
        if (nume == string.Empty)
            nume = "master";
        string fisier = Path.Combine(date, nume + ".db");
        if (!File.Exists(fisier))
        {
            TrimiteEroare(4060, 11, $"Cannot open database \"{nume}\" requested by the login. The login failed.", 0xFD);
            return;
        }
        baza = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fisier, Pooling = false }.ToString());
        baza.Open();
        TSql.Inregistreaza(baza);
        Trimite(w =>
        {
            EnvChange(w, 1, BVarChar(nume), BVarChar("master"));
            EnvChange(w, 7, [5, .. Colatie], [0]);
            EnvChange(w, 4, BVarChar(marimePachet.ToString()), BVarChar("4096"));
            byte[] program = BVarChar("SqlServer");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(program);
            w.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            Done(w, 0xFD, 0x00, 0);
        });
    }

    private void Rpc(byte[] m)
    {
        int p = Antete(m);
        int lungime = BitConverter.ToUInt16(m, p);
        p += 2;
        bool executeSql = lungime == 0xFFFF ? BitConverter.ToUInt16(m, p) == 10
            : Encoding.Unicode.GetString(m, p, lungime * 2).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
        p += (lungime == 0xFFFF ? 2 : lungime * 2) + 2;
        var parametri = new List<(string Nume, object Valoare)>();
        try
        {
            while (p < m.Length)
            {
                int n = m[p++];
                string nume = Encoding.Unicode.GetString(m, p, n * 2);
                p += n * 2 + 1;
                parametri.Add((nume, Valoare(m, ref p)));
            }
        }
        catch (NotSupportedException e)
        {
            TrimiteEroare(8009, 16, e.Message, 0xFE);
            return;
        }
        if (!executeSql || parametri.Count == 0)
        {
            TrimiteEroare(2812, 16, "Inlocuitorul stie doar procedura sp_executesql.", 0xFE);
            return;
        }
        // primul parametru este instructiunea, al doilea declaratia parametrilor, apoi valorile lor
        Executa((string)parametri[0].Valoare, parametri.Skip(2).ToList(), true);
    }

    private static object Valoare(byte[] m, ref int p)
    {
        byte tip = m[p++];
        switch (tip)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                bool max = BitConverter.ToUInt16(m, p) == 0xFFFF;
                p += tip is 0xA5 or 0xAD ? 2 : 7;
                var octeti = new MemoryStream();
                if (!max)
                {
                    int n = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (n == 0xFFFF)
                        return DBNull.Value;
                    octeti.Write(m, p, n);
                    p += n;
                }
                else
                {
                    bool nul = BitConverter.ToUInt64(m, p) == ulong.MaxValue;
                    p += 8;
                    if (nul)
                        return DBNull.Value;
                    for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n)
                        octeti.Write(m, p += 4, n);
                    p += 4;
                }
                return tip switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(octeti.ToArray()),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(octeti.ToArray()),
                    _ => octeti.ToArray()
                };
            case 0x26: case 0x68: case 0x6D:
                int lungime = m[p + 1];
                p += 2 + lungime;
                if (lungime == 0)
                    return DBNull.Value;
                if (tip == 0x6D)
                    return lungime == 8 ? BitConverter.ToDouble(m, p - 8) : BitConverter.ToSingle(m, p - 4);
                return lungime switch
                {
                    1 => m[p - 1],
                    2 => BitConverter.ToInt16(m, p - 2),
                    4 => BitConverter.ToInt32(m, p - 4),
                    _ => BitConverter.ToInt64(m, p - 8)
                };
            default:
                // Parameters of other types, such as decimal, date or uniqueidentifier, are
                // refused with error 8009, whereas SQL Server accepts them.
                throw new NotSupportedException($"Tipul TDS 0x{tip:X2} nu este cunoscut de inlocuitor.");
        }
    }

    private void Executa(string sql, List<(string Nume, object Valoare)> parametri, bool rpc)
    {
        // un rezultat se incheie cu DONEINPROC intr-un RPC, cu DONE intr-un lot; cererea cu DONEPROC, respectiv DONE
        byte doneSet = rpc ? (byte)0xFF : (byte)0xFD, doneFinal = rpc ? (byte)0xFE : (byte)0xFD;
        var seturi = new List<(string[] Coloane, List<object[]> Randuri)>();
        int modificate;
        try
        {
            // Unlike SQL Server, the batch runs on SQLite after the TSql rewrite, so T-SQL outside
            // those rewrites works only where SQLite accepts the same text.
            using var cmd = baza!.CreateCommand();
            cmd.CommandText = TSql.InSqlite(sql);
            foreach (var (nume, valoare) in parametri)
                cmd.Parameters.AddWithValue(nume, valoare);
            using var r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0)
                    continue;
                var randuri = new List<object[]>();
                while (r.Read())
                {
                    var rand = new object[r.FieldCount];
                    r.GetValues(rand);
                    randuri.Add(rand);
                }
                seturi.Add((Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray(), randuri));
            } while (r.NextResult());
            modificate = r.RecordsAffected;
        }
        catch (SqliteException e)
        {
            // The error number is 50000 plus the SQLite error code, and the text is SQLite's
            // message, not SQL Server's own number and wording.
            TrimiteEroare(50000 + e.SqliteErrorCode, 16, e.Message, doneFinal);
            return;
        }
        Trimite(w =>
        {
            foreach (var (coloane, randuri) in seturi)
            {
                Rezultat(w, coloane, randuri);
                Done(w, doneSet, 0x11, randuri.Count);
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            Done(w, doneFinal, (ushort)(seturi.Count == 0 ? 0x10 : 0x00), Math.Max(modificate, 0));
        });
    }

    // Tipul TDS al unei coloane urmeaza valorile ei: int (4 octeti) daca incap toate, bigint, float, varbinary(max)
    // pentru blob-uri, altfel nvarchar.
    private static void Rezultat(BinaryWriter w, string[] coloane, List<object[]> randuri)
    {
        var tipuri = new char[coloane.Length];
        for (int c = 0; c < coloane.Length; c++)
        {
            var valori = randuri.Select(r => r[c]).Where(v => v is not DBNull).ToList();
            tipuri[c] = valori.Count == 0 ? 's'
                : valori.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? 'i'
                : valori.All(v => v is long) ? 'l'
                : valori.All(v => v is long or double) ? 'f'
                : valori.All(v => v is byte[]) ? 'b'
                : 's';
        }

        w.Write((byte)0x81);
        w.Write((ushort)coloane.Length);
        for (int c = 0; c < coloane.Length; c++)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            switch (tipuri[c])
            {
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                case 'b': w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Colatie); break;
            }
            w.Write(BVarChar(coloane[c]));
        }

        foreach (var rand in randuri)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < coloane.Length; c++)
            {
                object v = rand[c];
                if (tipuri[c] is 'i' or 'l' or 'f')
                {
                    w.Write((byte)(v is DBNull ? 0 : tipuri[c] == 'i' ? 4 : 8));
                    if (v is not DBNull)
                    {
                        if (tipuri[c] == 'i') w.Write((int)(long)v);
                        else if (tipuri[c] == 'l') w.Write((long)v);
                        else w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    }
                }
                else if (v is DBNull)
                    w.Write(ulong.MaxValue);
                else
                {
                    // PLP: lungimea totala, o bucata, apoi terminatorul
                    byte[] octeti = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                    w.Write((ulong)octeti.Length);
                    if (octeti.Length > 0)
                    {
                        w.Write(octeti.Length);
                        w.Write(octeti);
                    }
                    w.Write(0);
                }
            }
        }
    }

    private static int Antete(byte[] m) => BitConverter.ToInt32(m, 0);

    private static byte[] BigEndian(int valoare) => [(byte)(valoare >> 8), (byte)valoare];

    private static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    private static void EnvChange(BinaryWriter w, byte tip, byte[] nou, byte[] vechi)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + nou.Length + vechi.Length));
        w.Write(tip);
        w.Write(nou);
        w.Write(vechi);
    }

    // Un token ERROR si DONE cu bitul de eroare: clientul arunca SqlException cu mesajul.
    private void TrimiteEroare(int numar, byte clasa, string mesaj, byte done)
    {
        byte[] text = Encoding.Unicode.GetBytes(mesaj), server = BVarChar("SqlServer");
        Trimite(w =>
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            w.Write(numar);
            w.Write((byte)1);
            w.Write(clasa);
            w.Write((ushort)mesaj.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, done, 0x02, 0);
        });
    }

    private static void Done(BinaryWriter w, byte token, ushort stare, long randuri)
    {
        w.Write(token);
        w.Write(stare);
        w.Write((ushort)0xC1);
        w.Write(randuri);
    }
}
