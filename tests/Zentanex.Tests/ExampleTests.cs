/*
 * Starts the example site with the serve script and runs one scenario through the client's
 * DataContext over HTTP. The scenario loads the schema, queries, saves added, changed and deleted
 * entities, checks the database directly, reloads, loads by command text, and sees a missing page
 * raise Error. Loopback.Pump drives the client's frame updates until each asynchronous step
 * signals that it has finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using Zentanex.DataService;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.DataClient;

namespace Zentanex.Tests
{
    /// <summary>
    /// Runs the example's site (example/serve: the stand-in, fastcgi-mono-server4 and nginx) and
    /// goes through DataContext as a game does.
    /// </summary>
    public class ExampleTests : IDisposable
    {
        /// <summary>
        /// The site's address, which the constructor polls until a page answers.
        /// </summary>
        private const string Site = "http://127.0.0.1:18080";
        private readonly Process serve;
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>A game's own entity set, loading through the protected LoadAsync with a command text.</summary>
        private class CommandEntitySet : DataEntitySet
        {
            public CommandEntitySet(DataContext context, DataTable schemaTable) : base(context, schemaTable)
            {
            }

            public void Load(Action done, string commandText, Dictionary<string, object> parameters)
            {
                // LoadAsync is protected, so this subclass passes a raw command text and its
                // parameters through to it.
                LoadAsync(done, commandText, parameters);
            }
        }

        public ExampleTests()
        {
            // Walks up from the test binaries' directory until one holds Zentanex.slnx. Trimming
            // the trailing slash makes GetDirectoryName drop a whole directory rather than just
            // the slash.
            while (!File.Exists(Path.Combine(root, "Zentanex.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            serve = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "example/serve")) { UseShellExecute = false });
            var end = DateTime.Now.AddSeconds(120);
            while (true)
            {
                try
                {
                    // The site counts as up once Default.aspx answers. Until then each
                    // WebException waits half a second, and after 120 seconds the assertion fails
                    // the constructor.
                    new WebClient().DownloadString(Site + "/Default.aspx");
                    return;
                }
                catch (WebException)
                {
                    Assert.True(DateTime.Now < end, "the example site did not start");
                    Thread.Sleep(500);
                }
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM to the script's bash process through kill, waits for kill to finish,
            // then waits for the script to exit.
            Process.Start("kill", "-TERM " + serve.Id).WaitForExit();
            serve.WaitForExit();
        }

        private static int[] Ids(DataEntitySet players)
        {
            return players.Entities.Select(p => (int)p["Id"]).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void DataContextLoadsAndSavesThroughTheSiteAndAMissingPageRaisesError()
        {
            var manager = UnityCommunicationManager.CreateInstance();
            DataContext context = manager.CreateDataContext(Site + "/Default.aspx");
            DataEntitySet players = null;
            // Tables is filled once the schema arrives, so the Players set is taken inside the
            // event, and the pump waits up to 60 seconds for it.
            context.SchemaLoadCompleted += (s, e) => players = context.Tables["Players"];
            Loopback.Pump(() => players != null, 60);
            Assert.Contains("data service answers", new WebClient().DownloadString(Site + "/Default.aspx"));

            bool loaded = false;
            players.LoadAsync(() => loaded = true, new DataQuery().GreaterThan("Score", 15));
            Loopback.Pump(() => loaded);
            Assert.Equal(new[] { 2, 3 }, Ids(players));
            Assert.True(players.Entities.First().Properties["Id"].IsPrimaryKey);
            var copy = new DataEntity[3];
            // Copying from index 1 leaves slot 0 null and puts the two loaded entities in slots 1
            // and 2.
            players.CopyTo(copy, 1);
            Assert.Equal(new DataEntity[] { null }.Concat(players.Entities), copy);

            DataEntity dan = players.NewEntity();
            dan["Id"] = 4;
            dan["Name"] = "dan";
            players.Add(dan);
            players.Entities.First(p => (int)p["Id"] == 2)["Score"] = 21;
            players.Entities.First(p => (int)p["Id"] == 3).Delete();
            context.SaveChanges();
            // The wait ends when the added entity is back to Unchanged, which the test takes as
            // the save having completed.
            Loopback.Pump(() => dan.State == EntityState.Unchanged);

            // Reads the site's database directly, with an empty DataSet as schema, to see that dan
            // was added, cid deleted and bob's Score set to 21.
            var stored = DBHelper.Create(DatabaseType.MSSqlServer, new DataSet()).CreateDataSet("Data Source=127.0.0.1,14330;User ID=game;Password=game", "select Id, Score from Players order by Id", null);
            var rows = ((DataSet)stored.AdditionalData).Tables[0].Rows.Cast<DataRow>().ToArray();
            Assert.Equal(new[] { 1, 2, 4 }, rows.Select(r => (int)r["Id"]));
            Assert.Equal(21, rows[1]["Score"]);

            loaded = false;
            players.LoadAsync(() => loaded = true);
            Loopback.Pump(() => loaded);
            Assert.Equal(new[] { 1, 2, 4 }, Ids(players));

            var schema = new DataSet();
            schema.ReadXmlSchema(Path.Combine(root, "example/site/Players.xsd"));
            var byCommand = new CommandEntitySet(context, schema.Tables["Players"]);
            loaded = false;
            // After the save, Id > 1 matches 2 and 4; the parameter goes by name with its @
            // prefix.
            byCommand.Load(() => loaded = true, "select * from Players where Id > @id", new Dictionary<string, object> { { "@id", 1 } });
            Loopback.Pump(() => loaded);
            Assert.Equal(new[] { 2, 4 }, Ids(byCommand));

            string error = null;
            // A context on a page that the site lacks reports the HTTP 404 through Error.
            manager.CreateDataContext(Site + "/Missing.aspx").Error += (s, e) => error = e.Message;
            Loopback.Pump(() => error != null);
            Assert.Contains("404", error);
        }
    }
}
