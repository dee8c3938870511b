/*
 * Runs each installation check against one shared test server: every case breaks the database,
 * starts the program, expects its message in the log and no login window, then stops the program,
 * deletes the log and restores the data before the next case.
 */
namespace DraroLio.Teste;

public class VerificareTeste
{
    // Fiecare verificare a instalarii opreste pornirea cu mesajul ei in log, inainte de logare.
    [Fact]
    public void VerificarileInstalariiOprescPornirea()
    {
        using var instalare = new Instalare();
        instalare.PornesteServer();
        instalare.Ini($"127.0.0.1,{instalare.Port}");
        (string Mesaj, Action Strica, Action Repara)[] cazuri =
        [
            ("Instalarea nu este una noua!",
                () => instalare.Sql("INSERT INTO conturi (name_login, flag_service_account, deleted) VALUES (@nume, @serviciu, @sters)",
                    ("@nume", "serviciu"), ("@serviciu", 1), ("@sters", 0)),
                () => instalare.Sql("DELETE FROM conturi WHERE name_login = @nume", ("@nume", "serviciu"))),
            ("Baza de date din server este in alta versiune.",
                () => instalare.Sql("UPDATE app_versions SET versiune = @versiune WHERE rowid = 1", ("@versiune", 21999999)),
                () => instalare.Sql("UPDATE app_versions SET versiune = @versiune WHERE rowid = 1", ("@versiune", 22000000))),
            ("Nu este initializat userul ADMIN!",
                () => instalare.Sql("UPDATE conturi SET sid = NULL WHERE name_login = @nume", ("@nume", "admin")),
                () => { })
        ];

        // The ADMIN case restores nothing, so any case added after it starts with the admin sid
        // still NULL.
        foreach (var (mesaj, strica, repara) in cazuri)
        {
            strica();
            instalare.Porneste();

            Assert.Contains(mesaj, instalare.AsteaptaLog(mesaj));
            Assert.Null(instalare.Fereastra("^Logare DraroLio$", 1));

            instalare.OpresteProgramele();
            // Deleting the log keeps an earlier case's message from satisfying the next wait.
            File.Delete(instalare.Log);
            repara();
        }
    }
}
