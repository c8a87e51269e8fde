using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.Utility
{
    /// <summary>
    /// Binds the types of a binary-serialized specification that a client sends. Only the types of
    /// the namespaces of the given specification types, and arrays and lists of them, are read; any
    /// other type in the stream stops the read with a SerializationException, so the bytes cannot
    /// construct objects of other types on the server.
    /// </summary>
    internal sealed class SpecificationBinder : SerializationBinder
    {
        private readonly Type[] _specificationTypes;

        /// <summary>
        /// Creates a binder that reads the types of the namespaces of <paramref name="specificationTypes"/>.
        /// </summary>
        internal SpecificationBinder(params Type[] specificationTypes)
        {
            _specificationTypes = specificationTypes;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the specification assemblies and the core library are resolved; no other
            // assembly is loaded for a name in the stream.
            Type type = Type.GetType(typeName + ", " + assemblyName, ResolveAssembly, null);
            if (type == null || !IsSpecificationType(type))
            {
                throw new SerializationException("The type '" + typeName + "' is not part of a specification.");
            }
            return type;
        }

        private Assembly ResolveAssembly(AssemblyName name)
        {
            return _specificationTypes.Select(t => t.Assembly).Concat(new[] { typeof(object).Assembly })
                .FirstOrDefault(a => a.GetName().Name == name.Name);
        }

        private bool IsSpecificationType(Type type)
        {
            if (type.IsArray)
            {
                return IsSpecificationType(type.GetElementType());
            }
            if (type.IsGenericType)
            {
                return type.GetGenericTypeDefinition() == typeof(List<>) && IsSpecificationType(type.GetGenericArguments()[0]);
            }
            return _specificationTypes.Any(t => t.Assembly == type.Assembly && t.Namespace == type.Namespace);
        }
    }
}
