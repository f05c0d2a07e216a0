namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// The request methods of http request
    /// </summary>
    public enum WebRequestMethods
    {
        /// <summary>
        /// Post is 0, so default(WebRequestMethods) is Post.
        /// </summary>
        Post,
        Get
    }
}
