using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AvSrvEngine
{
    /// <summary>
    /// Lets BinaryFormatter read from a client's file only the types the service's lists hold: the
    /// service's and the engine wrapper's own types, plain values and lists of them.
    /// </summary>
    public class ServiceTypesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!IsAllowed(type))
                throw new SerializationException("Type not allowed: " + typeName);
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return IsAllowed(type.GetGenericArguments()[0]);
            return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(TimeSpan) ||
                type.Assembly == typeof(ServiceTypesBinder).Assembly || type.Assembly == typeof(SavapiNET.FileDetails).Assembly;
        }
    }
}
