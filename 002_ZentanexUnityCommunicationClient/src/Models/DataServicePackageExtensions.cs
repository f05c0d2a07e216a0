/*
 * Wraps raw bytes in a new DataServicePackage by passing them to FillData.
 * DataClientPackageManager uses it on each response body.
 */
namespace Zentanex.Unity.Communication.Client.Models
{
    using Zentanex.Unity.Communication.Client.DataClient;

    public static class DataServicePackageExtensions
    {
        public static DataServicePackage ToDataServicePackage(this byte[] buffer)
        {
            DataServicePackage package = new DataServicePackage();
            package.FillData(buffer);
            return package;
        }
    }
}
