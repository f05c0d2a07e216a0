namespace Zentanex.Unity.Communication.Client.Internals
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Lets a BinaryFormatter make only the types in its list; any other type named in the bytes
    /// stops the read with a SerializationException. Strings and byte arrays need no entry.
    /// </summary>
    internal class TypeListBinder : SerializationBinder
    {
        /// <summary>
        /// The values a data row or a query carries. DBNull travels as UnitySerializationHolder.
        /// </summary>
        public static readonly TypeListBinder Values = new TypeListBinder(typeof(bool), typeof(byte), typeof(sbyte),
            typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float),
            typeof(double), typeof(decimal), typeof(char), typeof(DateTime), typeof(TimeSpan), typeof(Guid),
            Type.GetType("System.UnitySerializationHolder"));

        private readonly Type[] types;

        public TypeListBinder(params Type[] types)
        {
            this.types = types;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = this.types.FirstOrDefault(t => t.FullName == typeName);
            if (type == null)
                throw new SerializationException("The type " + typeName + " is not read from a package.");
            return type;
        }
    }
}
