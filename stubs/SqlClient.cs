// Inlocuitor pentru Microsoft.Data.SqlClient: sub Mono pachetul cere SNI-ul nativ din Windows (net462) sau
// System.Runtime.Loader (netstandard2.0). Preda totul mai departe la System.Data.SqlClient din Mono, care
// vorbeste acelasi TDS. SqlConnection deschide de fiecare data o conexiune proprie (fara pool), ca un server
// oprit sa se vada la Open, iar un Open esuat din cauza retelei spune ce spune Microsoft.Data.SqlClient
// (textele din Mono sunt chei de resurse, ex. "SNI_ERROR_40").
global using SqlConnectionStringBuilder = System.Data.SqlClient.SqlConnectionStringBuilder;
global using SqlParameter = System.Data.SqlClient.SqlParameter;
using System;
using System.Data.SqlClient;

namespace Microsoft.Data.SqlClient
{
    internal sealed class SqlConnection : IDisposable
    {
        private readonly System.Data.SqlClient.SqlConnection connection;

        public SqlConnection(string connectionString)
        {
            connection = new System.Data.SqlClient.SqlConnection(new SqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString);
        }

        public void Open()
        {
            try
            {
                connection.Open();
            }
            catch (SqlException e) when (e.Message.Contains("SNI_"))
            {
                throw new Exception("A network-related or instance-specific error occurred while establishing a connection to SQL Server. " +
                    "The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured " +
                    "to allow remote connections. " + e.Message, e);
            }
        }

        public void Close() => connection.Close();

        public SqlCommand CreateCommand() => connection.CreateCommand();

        public void Dispose() => connection.Dispose();
    }
}
