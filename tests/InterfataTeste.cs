namespace DraroLio.Teste;

public class InterfataTeste
{
    // Codul A deschide fereastra principala DraroLio.WindowA, in cultura pusa de program (dd/MM/yyyy, 1.234,50).
    // Codul M cere un modul care nu exista; Cancel termina programul fara fereastra principala.
    [Fact]
    public void CodulInterfeteiAlegeFereastraPrincipala()
    {
        using var instalare = new Instalare();
        instalare.PornesteServer();
        instalare.Ini($"127.0.0.1,{instalare.Port}");

        instalare.Porneste();
        instalare.Tasteaza(instalare.Fereastra("^Logare DraroLio$")!, "A", "Return");
        Assert.NotNull(instalare.Fereastra("^DraroLio - Interfata A - " + DateTime.Today.ToString("dd/MM/yyyy") + @" - 1\.234,50$"));
        instalare.OpresteProgramele();

        instalare.Porneste();
        instalare.Tasteaza(instalare.Fereastra("^Logare DraroLio$")!, "M", "Return");
        Assert.Contains("Interfata DraroLio.WindowM nu exista.", instalare.AsteaptaLog("Interfata DraroLio.WindowM nu exista."));
        instalare.OpresteProgramele();

        var program = instalare.Porneste();
        instalare.Tasteaza(instalare.Fereastra("^Logare DraroLio$")!, "Escape");
        Assert.True(program.WaitForExit(20000));
        Assert.Null(instalare.Fereastra("^DraroLio - Interfata", 1));
    }
}
