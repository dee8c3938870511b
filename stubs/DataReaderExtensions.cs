// Inlocuitor pentru System.Data.DataReaderExtensions (.NET Core), care lipseste din net48:
// citirea unei coloane dupa nume, asa cum o face ActualizeazaExecutabil.
using System.Data.Common;

namespace System.Data
{
    internal static class DataReaderExtensions
    {
        public static string GetString(this DbDataReader reader, string name)
        {
            return reader.GetString(reader.GetOrdinal(name));
        }

        public static object GetValue(this DbDataReader reader, string name)
        {
            return reader.GetValue(reader.GetOrdinal(name));
        }
    }
}
