namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// The data types of the DataValue
    /// </summary>
    public enum DataTypes : byte
    {
        /// <summary>
        /// The values are set explicitly. Renumbering them changes the byte each type maps to.
        /// </summary>
        BYTE = 0,
        BOOL = 1,
        SHORT = 2, 
        INT = 3,
        LONG = 4,
        FLOAT = 5,
        DOUBLE = 6,
        STRING = 7
    }
}
