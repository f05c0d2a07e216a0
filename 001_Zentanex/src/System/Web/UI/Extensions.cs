/*
 * Adds a Page extension method that passes a connection string name and a typed DataSet, together
 * with the page, to DataService.Create.
 */
using System.Data;
using Zentanex.DataService;
using Zentanex.Unity.Communication.Client.Models;

namespace System.Web.UI
{
    public static class Extensions
    {
        public static void RegisterDataService(this Page page, string connectionStringName, DataSet typedDataSet)
        {
            DataService.Create(page, connectionStringName, typedDataSet);
        }
    }
}
