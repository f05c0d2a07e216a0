using System.Data;
using SqlServerStandIn;

namespace Zentanex.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in the test's own process, with a game's Players table.
    /// </summary>
    public static class StandIn
    {
        public const string Setup =
            "create table Players (Id int primary key, Name nvarchar(50), Score int, Active bit, Rating float);" +
            "insert into Players values (1, 'ann', 10, 1, 1.5), (2, 'bob', 20, 0, 2.5), (3, 'cid', 30, 1, 3.5);";

        public static string Start()
        {
            var server = new TdsServer(0, Setup);
            server.Start();
            // The port is read after Start, since the server was built with port 0. Pooling is
            // off, so each open makes a new connection.
            return "Data Source=127.0.0.1," + server.Port + ";User ID=game;Password=game;Pooling=false";
        }

        public static DataSet Players()
        {
            var data = new DataSet("Game");
            var players = data.Tables.Add("Players");
            players.Columns.Add("Id", typeof(int));
            players.Columns.Add("Name", typeof(string));
            players.Columns.Add("Score", typeof(int));
            players.Columns.Add("Active", typeof(bool));
            players.Columns.Add("Rating", typeof(double));
            // The key on Id makes loaded rows with an existing Id replace that row rather than
            // duplicate it.
            players.PrimaryKey = new[] { players.Columns["Id"] };
            return data;
        }
    }
}
