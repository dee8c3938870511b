namespace DraroLio.Teste;

public class PornireTeste
{
    // Cu ini-ul livrat (SERVER=(local)) si niciun SQL Server: prima verificare a instalarii scrie in log.
    // Un nume de server care contine "server" ramane intreg.
    [Fact]
    public void FaraServerScrieInLog()
    {
        using var instalare = new Instalare();
        instalare.Porneste();

        string log = instalare.AsteaptaLog("Server: localhost");

        Assert.Contains("Nu se poate realiza conexiunea la serverul SQL!", log);
        Assert.Contains("Server: localhost", log);

        instalare.OpresteProgramele();
        File.Delete(instalare.Log);
        instalare.Ini(@"127.0.0.1\sqlserver");
        instalare.Porneste();

        Assert.Contains(@"Server: 127.0.0.1\sqlserver", instalare.AsteaptaLog("Server: 127.0.0.1"));
    }

    // Mai multe servere: primul care accepta logarea la master in 3 s; aici primul port nu asculta.
    [Fact]
    public void AlegePrimulServerCareRaspunde()
    {
        using var instalare = new Instalare();
        instalare.PornesteServer();
        instalare.Ini($"127.0.0.1,{Instalare.PortLiber()}", $"127.0.0.1,{instalare.Port}");
        instalare.Porneste();

        Assert.NotNull(instalare.Fereastra("^Logare DraroLio$"));
    }
}
