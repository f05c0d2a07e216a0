namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Determines the query string action when request to server
    /// </summary>
    public enum QueryType : byte
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Generate Equals='value'
        /// </summary>
        EqualsTo = 1,
        /// <summary>
        /// Generate NotEquals='value'
        /// </summary>
        NotEqualsTo = 2,
        /// <summary>
        /// Generate OrderBy='value'
        /// </summary>
        OrderBy = 3,
        /// <summary>
        /// Generate OrderByDesc='value'
        /// </summary>
        OrderByDesc = 4,
        /// <summary>
        /// Generate Take='value'
        /// </summary>
        Take = 5,
        /// <summary>
        /// Generate Skip='value'
        /// </summary>
        Skip = 6,
        /// <summary>
        /// Generate GreaterThan='value'
        /// </summary>
        GreaterThan = 7,
        /// <summary>
        /// Generate GreaterThanOrEquelsTo='value'
        /// </summary>
        GreaterThanOrEqualsTo = 8,
        /// <summary>
        /// Generate SmallerThan='value'
        /// </summary>
        SmallerThan = 9,
        /// <summary>
        /// Generate SmallerThanOrEquelsTo='Value'
        /// </summary>
        SmallerThanOrEqualsTo = 10
    }
}
