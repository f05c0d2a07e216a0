/*
 * A plain pair of a link title and its href.
 */
namespace Zentanex.Unity.Communication.Client.Models
{
    using Zentanex.Unity.Communication.Client.Contracts;

    public class LinkInfo{
        public string Title { get; set; }

        public string Href { get; set; }
    }
}
