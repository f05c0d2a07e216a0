/*
 * Exercises DBHelper directly against the database behind StandIn.Start's connection string, with
 * StandIn.Players as the schema DataSet. Each call answers a result: OperationDone and Message
 * report success or the database's error, and AdditionalData holds a DataSet for reads. GetSchema
 * instead returns a DataSet that has keys and column types but no rows.
 */
using System.Collections.Generic;
using System.Data;
using Xunit;
using Zentanex.DataService;

namespace Zentanex.Tests
{
    public class DBHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test calls StandIn.Start afresh and
        /// works with the connection string it returns.
        /// </summary>
        private readonly string connectionString = StandIn.Start();
        private readonly DBHelper helper = DBHelper.Create(DatabaseType.MSSqlServer, StandIn.Players());

        [Fact]
        public void ExecuteNonQueryWithParametersWritesTheRow()
        {
            // Parameters are passed by name with their @ prefix. The bool and double are read back
            // below to check that they keep their types through the insert and the select.
            var result = helper.ExecuteNonQuery(connectionString, "insert into Players (Id, Name, Score, Active, Rating) values (@id, @name, @score, @active, @rating)",
                new Dictionary<string, object> { { "@id", 4 }, { "@name", "dan" }, { "@score", 40 }, { "@active", true }, { "@rating", 4.5 } });

            Assert.True(result.OperationDone, result.Message);
            var read = helper.CreateDataSet(connectionString, "select Name, Active, Rating from Players where Id = 4", null);
            var row = ((DataSet)read.AdditionalData).Tables[0].Rows[0];
            Assert.Equal("dan", row["Name"]);
            Assert.Equal(true, row["Active"]);
            Assert.Equal(4.5, row["Rating"]);
        }

        [Fact]
        public void CreateDataSetWithParametersReturnsTheRowsInATable()
        {
            // Score > 15 matches bob (20) and cid (30), and ordering by Id puts bob first.
            var result = helper.CreateDataSet(connectionString, "select * from Players where Score > @score order by Id", new Dictionary<string, object> { { "@score", 15 } });

            Assert.True(result.OperationDone, result.Message);
            var table = ((DataSet)result.AdditionalData).Tables[0];
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("bob", table.Rows[0]["Name"]);
            Assert.Equal(30, table.Rows[1]["Score"]);
        }

        [Fact]
        public void GetSchemaGivesTheKeyColumn()
        {
            var schema = helper.GetSchema(connectionString, "select * from [Players]");

            Assert.Equal(new[] { "Id" }, System.Array.ConvertAll(schema.Tables[0].PrimaryKey, c => c.ColumnName));
            Assert.Equal(typeof(int), schema.Tables[0].Columns["Id"].DataType);
            Assert.Equal(0, schema.Tables[0].Rows.Count);
        }

        [Fact]
        public void ExecuteNonQueryOnAMissingTableReturnsTheDatabaseMessage()
        {
            var result = helper.ExecuteNonQuery(connectionString, "delete from Nowhere where Id = @id", new Dictionary<string, object> { { "@id", 1 } });

            Assert.False(result.OperationDone);
            // A failing command does not throw; the database's own error text comes back in
            // Message.
            Assert.Contains("no such table: Nowhere", result.Message);
        }
    }
}
