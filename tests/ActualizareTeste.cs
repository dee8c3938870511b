using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace DraroLio.Teste;

public class ActualizareTeste
{
    // Un rand DraroLio cu o versiune mai mare in app_versions: programul se inlocuieste cu fisierul din baza,
    // il porneste si iese; noul program sterge DraroLio.exe.old si ajunge la logare.
    // Un fisier din baza care nu se poate dezarhiva: mesajul de eroare, iar DraroLio.exe ramane cel vechi.
    [Fact]
    public void SeActualizeazaDinBazaDeDate()
    {
        using var instalare = new Instalare();
        string nou = Path.Combine(instalare.Folder, "..", "nou");
        var build = Process.Start(new ProcessStartInfo("dotnet",
            $"build \"{Path.Combine(Instalare.Depozit, "src", "DraroLio.csproj")}\" -c Debug -p:Version=9.0.0.0 --artifacts-path \"{nou}\"") { RedirectStandardOutput = true })!;
        string iesire = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, iesire);
        var comprimat = new MemoryStream();
        using (var deflate = new DeflateStream(comprimat, CompressionLevel.Optimal))
            deflate.Write(File.ReadAllBytes(Path.Combine(nou, "bin", "DraroLio", "debug", "DraroLio.exe")));
        instalare.PornesteServer();
        instalare.Ini($"127.0.0.1,{instalare.Port}");
        string exe = Path.Combine(instalare.Folder, "DraroLio.exe");
        byte[] vechi = File.ReadAllBytes(exe);
        instalare.Sql("INSERT INTO app_versions (application_name, versiune, file_buffer, extensie, culture, fileversion) VALUES (@nume, @versiune, @fisier, @extensie, @cultura, @versiune)",
            ("@nume", "DraroLio"), ("@versiune", "9.0.0.0"), ("@fisier", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }), ("@extensie", "exe"), ("@cultura", ""));

        instalare.Porneste();
        Assert.NotNull(instalare.Fereastra("^Error$"));
        Assert.Equal(vechi, File.ReadAllBytes(exe));
        instalare.OpresteProgramele();

        instalare.Sql("UPDATE app_versions SET file_buffer = @fisier WHERE application_name = @nume", ("@fisier", comprimat.ToArray()), ("@nume", "DraroLio"));
        var program = instalare.Porneste();

        Assert.NotNull(instalare.Fereastra("^Logare DraroLio$"));
        Assert.True(program.HasExited);
        Assert.Equal(new Version(9, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
        Assert.False(File.Exists(Path.Combine(instalare.Folder, "DraroLio.exe.old")));
    }

    // Serverul oprit cat timp dialogul de logare este deschis: la incarcarea ferestrei principale apare intrebarea,
    // iar OK porneste EasyRetailReset.exe, care deschide programul din nou.
    [Fact]
    public void LegaturaPierdutaRedeschideProgramul()
    {
        using var instalare = new Instalare();
        instalare.PornesteServer();
        instalare.Ini($"127.0.0.1,{instalare.Port}");
        var program = instalare.Porneste();
        string logare = instalare.Fereastra("^Logare DraroLio$")!;

        instalare.OpresteServer();
        instalare.Tasteaza(logare, "A", "Return");
        string? intrebare = instalare.Fereastra("^DraroLio$");
        Assert.NotNull(intrebare);
        instalare.PornesteServer();
        instalare.Tasteaza(intrebare, "Return");

        Assert.True(program.WaitForExit(20000));
        Assert.NotNull(instalare.Fereastra("^Logare DraroLio$"));
    }
}
