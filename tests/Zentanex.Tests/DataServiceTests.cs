/*
 * Drives DataService.ProcessMessage the way a client's package would reach it: each request is
 * built as a DataServicePackage, turned into bytes and parsed back before the service sees it. The
 * constructor registers the connection string under a fresh name and builds the service on that
 * name. Queries travel as DataQuery bytes and saves as serialized DataEntity lists with a
 * RefreshMode. Answers are checked against the Players rows (ann 10, bob 20, cid 30 by Id), either
 * through further packages or by reading the table straight through DBHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;
using Zentanex.DataService;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.DataClient;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.Tests
{
    public class DataServiceTests
    {
        /// <summary>The service as a page would hold it, with its protected constructor opened.</summary>
        private class TestService : DataService.DataService
        {
            /// <summary>
            /// Passes the name and typed DataSet through unchanged; the subclass exists so the test
            /// can reach the base constructor.
            /// </summary>
            public TestService(string connectionStringName, DataSet typedDataSet) : base(connectionStringName, typedDataSet)
            {
            }
        }

        private readonly string connectionString = StandIn.Start();
        private readonly DataService.DataService service;

        public DataServiceTests()
        {
            // The site's web.config names the connection string; here it is added to the
            // configuration that ConfigurationManager has already read.
            var settings = ConfigurationManager.ConnectionStrings;
            // ConnectionStringSettingsCollection is read-only once ConfigurationManager has loaded
            // it, so Add would throw. Clearing the private readOnly field of ConfigurationElement
            // lets the add below succeed.
            typeof(ConfigurationElement).GetField("readOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            // A new name for each test instance keeps Add from meeting a name that an earlier test
            // registered in the same process.
            string name = Guid.NewGuid().ToString();
            settings.Add(new ConnectionStringSettings(name, connectionString));
            service = new TestService(name, StandIn.Players());
            // Each test starts only after a GetSchema round trip succeeds against this service.
            Assert.True(Send("GetSchema", null, null).Result.OperationDone);
        }

        /// <summary>
        /// Sends the request through ToArray and DataServicePackage.Create, so the service gets a
        /// package rebuilt from bytes, as it would over the wire. Result is set only when data is
        /// given, so GetSchema and CreateDataSet go out without one. The answer must carry the
        /// request's ID back.
        /// </summary>
        private DataServicePackage Send(string command, string commandText, object data, RefreshMode mode = RefreshMode.ClientWins)
        {
            var package = new DataServicePackage { Command = command, CommandText = commandText, ID = Guid.NewGuid(), RefreshMode = mode };
            if (data != null)
                package.Result = new ResultInfo { AdditionalData = data };
            var answer = service.ProcessMessage(DataServicePackage.Create(package.ToArray()));
            Assert.Equal(package.ID, answer.ID);
            return answer;
        }

        /// <summary>
        /// Sends the query for the Players table and returns each row's Id in the order the service
        /// gave them. If the query did not succeed, the test fails with the service's message.
        /// </summary>
        private int[] Ids(DataQuery query)
        {
            var answer = Send("GetData", "Players", query.ToArray());
            Assert.True(answer.Result.OperationDone, answer.Result.Message);
            return ((DataSet)answer.Result.AdditionalData).Tables[0].Rows.Cast<DataRow>().Select(r => (int)r["Id"]).ToArray();
        }

        /// <summary>An entity of the Players table as the client sends it: the filled values, then the new ones.</summary>
        private static DataEntity Entity(EntityState state, object[] values, object[] newValues = null)
        {
            // Each property gets the filled value and, as Value, the new one, or the filled one
            // again when newValues is null. The third argument is true only for Id.
            var properties = new DataPropertySet();
            string[] names = { "Id", "Name", "Score", "Active", "Rating" };
            for (int i = 0; i < names.Length; i++)
                properties.Add(new DataProperty(names[i], values[i], i == 0) { Value = (newValues ?? values)[i] });
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // The bytes are the table name, the state as one byte, the length of the property
            // bytes and then those bytes; DataEntity.Create reads them back in that order.
            writer.Write("Players");
            writer.Write((byte)state);
            writer.Write(properties.ToArray().Length);
            writer.Write(properties.ToArray());
            return DataEntity.Create(stream.ToArray());
        }

        private DataServicePackage Save(RefreshMode mode, params DataEntity[] entities)
        {
            return Send("BatchUpdate", null, entities.ToList().ToByteArray(), mode);
        }

        private DataRow[] Stored()
        {
            // Reads the table through a DBHelper of its own rather than through the service, so
            // assertions see what reached the database.
            var result = DBHelper.Create(DatabaseType.MSSqlServer, StandIn.Players()).CreateDataSet(connectionString, "select * from Players order by Id", null);
            return ((DataSet)result.AdditionalData).Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        [Fact]
        public void GetSchemaAnswersTheTypedDataSetSchema()
        {
            var schema = new DataSet();
            // The GetSchema answer carries the schema as an XML schema string, which is parsed
            // here to find the key.
            schema.ReadXmlSchema(new StringReader((string)Send("GetSchema", null, null).Result.AdditionalData));
            Assert.Equal("Id", schema.Tables["Players"].PrimaryKey.Single().ColumnName);
        }

        [Fact]
        public void GetDataAnswersEachQueryTypeAndMergedQueries()
        {
            Assert.Equal(new[] { 2 }, Ids(new DataQuery().EqualsTo("Name", "bob")));
            Assert.Equal(new[] { 1, 3 }, Ids(new DataQuery().NotEqualsTo("Id", 2)));
            Assert.Equal(new[] { 3 }, Ids(new DataQuery().GreaterThan("Score", 20)));
            Assert.Equal(new[] { 2, 3 }, Ids(new DataQuery().GreaterThanOrEqualsTo("Rating", 2.5)));
            Assert.Equal(new[] { 1 }, Ids(new DataQuery().SmallerThan("Score", 20)));
            Assert.Equal(new[] { 1, 2 }, Ids(new DataQuery().SmallerThanOrEqualsTo("Score", 20)));
            // Ascending Name alone would give 1, 2, 3. The expected 3, 2, 1 follows descending
            // Score (30, 20, 10), so with these rows the later ordering decides.
            Assert.Equal(new[] { 3, 2, 1 }, Ids(new DataQuery().OrderBy("Name").OrderByDescending("Score")));
            Assert.Equal(new[] { 2 }, Ids(new DataQuery().OrderBy("Id").Skip(1).Take(1)));
            Assert.Equal(new[] { 3 }, Ids(DataQuery.And(new DataQuery().EqualsTo("Active", true), new DataQuery().GreaterThan("Id", 1))));
            Assert.Equal(new[] { 1, 3 }, Ids(DataQuery.Or(new DataQuery().EqualsTo("Id", 1), new DataQuery().EqualsTo("Id", 3))));
        }

        [Fact]
        public void GetDataThatMatchesNoRowAnswersAnEmptyTable()
        {
            Assert.Empty(Ids(new DataQuery().EqualsTo("Id", 99)));
            // An Or arm that matches nothing adds no rows and does not empty the other arm's
            // result.
            Assert.Equal(new[] { 2 }, Ids(DataQuery.Or(new DataQuery().EqualsTo("Id", 2), new DataQuery().EqualsTo("Id", 99))));
        }

        [Fact]
        public void GetDataForATableTheSchemaLacksAnswersTheError()
        {
            // The table name comes from CommandText. A name that the typed DataSet lacks gives a
            // failed result with a message rather than an exception.
            var answer = Send("GetData", "Monsters", new DataQuery().ToArray());
            Assert.False(answer.Result.OperationDone);
            Assert.False(string.IsNullOrEmpty(answer.Result.Message));
        }

        [Fact]
        public void BatchUpdateWritesAddedChangedAndDeletedEntities()
        {
            // One batch adds dan (4), changes ann's Score and Active, and removes bob (2). That
            // leaves Ids 1, 3 and 4, with ann first and dan last.
            var answer = Save(RefreshMode.ClientWins,
                Entity(EntityState.Added, new object[] { 4, "dan", 40, true, 4.5 }),
                Entity(EntityState.Changed, new object[] { 1, "ann", 10, true, 1.5 }, new object[] { 1, "ann", 11, false, 1.5 }),
                Entity(EntityState.Deleted, new object[] { 2, "bob", 20, false, 2.5 }));

            Assert.True(answer.Result.OperationDone, answer.Result.Message);
            var rows = Stored();
            Assert.Equal(new[] { 1, 3, 4 }, rows.Select(r => (int)r["Id"]));
            Assert.Equal(11, rows[0]["Score"]);
            Assert.Equal(false, rows[0]["Active"]);
            Assert.Equal("dan", rows[2]["Name"]);
        }

        [Fact]
        public void BatchUpdateWritesEachChangedEntityToItsOwnRow()
        {
            // Two changed rows go in one batch, and each must get its own new values: ann becomes
            // amy with Score 10, bob becomes ben with Score 21, and cid stays.
            var answer = Save(RefreshMode.ClientWins,
                Entity(EntityState.Changed, new object[] { 1, "ann", 10, true, 1.5 }, new object[] { 1, "amy", 10, true, 1.5 }),
                Entity(EntityState.Changed, new object[] { 2, "bob", 20, false, 2.5 }, new object[] { 2, "ben", 21, false, 2.5 }));

            Assert.True(answer.Result.OperationDone, answer.Result.Message);
            var rows = Stored();
            Assert.Equal(new object[] { "amy", "ben", "cid" }, rows.Select(r => r["Name"]));
            Assert.Equal(new object[] { 10, 21, 30 }, rows.Select(r => r["Score"]));
        }

        [Fact]
        public void StoreWinsFailsOnARowChangedSinceTheFillWhileClientWinsOverwritesIt()
        {
            var helper = DBHelper.Create(DatabaseType.MSSqlServer, StandIn.Players());
            // Changing Score behind the service means the filled values that the entities carry
            // (Score 10 and 20) no longer match the stored rows.
            Assert.True(helper.ExecuteNonQuery(connectionString, "update Players set Score = 99 where Id in (1, 2)", null).OperationDone);
            var changed = Entity(EntityState.Changed, new object[] { 1, "ann", 10, true, 1.5 }, new object[] { 1, "amy", 10, true, 1.5 });
            var deleted = Entity(EntityState.Deleted, new object[] { 2, "bob", 20, false, 2.5 });

            // Under StoreWins the update fails with a message naming Concurrency and the delete
            // fails too. Neither touches the stored names, as both a direct read and a GetData
            // confirm.
            var update = Save(RefreshMode.StoreWins, changed);
            var delete = Save(RefreshMode.StoreWins, deleted);
            Assert.False(update.Result.OperationDone);
            Assert.Contains("Concurrency", update.Result.Message);
            Assert.False(delete.Result.OperationDone);
            Assert.Equal(new object[] { "ann", "bob", "cid" }, Stored().Select(r => r["Name"]));
            var kept = (DataSet)Send("GetData", "Players", new DataQuery().ToArray()).Result.AdditionalData;
            Assert.Equal(new object[] { "ann", "bob", "cid" }, kept.Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"]));

            // Sending the same entities under ClientWins writes them despite the mismatch: ann
            // becomes amy and bob is deleted.
            Assert.True(Save(RefreshMode.ClientWins, changed).Result.OperationDone);
            Assert.True(Save(RefreshMode.ClientWins, deleted).Result.OperationDone);
            var rows = Stored();
            Assert.Equal(new object[] { "amy", "cid" }, rows.Select(r => r["Name"]));
        }

        [Fact]
        public void PackagesNamingATypeOutsideTheirListAreRefused()
        {
            var version = new Version(1, 0);
            // A Version in a query value or an entity value, or a DataSet as a package's
            // AdditionalData, is refused with a SerializationException that escapes Send instead
            // of becoming a failed result.
            Assert.Throws<SerializationException>(() => Send("GetData", "Players", new DataQuery().EqualsTo("Id", version).ToArray()));
            Assert.Throws<SerializationException>(() => Save(RefreshMode.ClientWins, Entity(EntityState.Changed, new object[] { 1, "ann", 10, true, version })));
            Assert.Throws<SerializationException>(() => Send("GetSchema", null, new DataSet()));
        }

        [Fact]
        public void CreateDataSetRunsTheCommandText()
        {
            // CreateDataSet runs CommandText as SQL: Score > 15 keeps bob and cid, in Id order.
            var answer = Send("CreateDataSet", "select Name from Players where Score > 15 order by Id", null);
            Assert.True(answer.Result.OperationDone, answer.Result.Message);
            Assert.Equal(new object[] { "bob", "cid" }, ((DataSet)answer.Result.AdditionalData).Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"]));
        }
    }
}
