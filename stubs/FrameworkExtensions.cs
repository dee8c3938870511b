// Inlocuitori pentru membrii din .NET 6+ pe care ActualizeazaExecutabil ii foloseste si care lipsesc din net48:
// Environment.ProcessPath si File.Move(sursa, destinatie, suprascrie), ca membri statici de extensie (C# 14).
// Sub Mono executabilul programului este assembly-ul de intrare: Process.MainModule ar fi chiar mono.
using System.Reflection;

namespace System.IO
{
    internal static class FrameworkExtensions
    {
        extension(Environment)
        {
            public static string ProcessPath => Assembly.GetEntryAssembly().Location;
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName))
                    File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }
    }
}
