using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;
using System.Xml.Serialization;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    /// <summary>
    /// This class is responsible for creating LabVIEWErrorProviders 
    /// </summary>
    internal static class ErrorProviderFactory
    {
        /// <summary>
        /// Creates an instance of an ErrorProvider that represents a LabVIEW error provider VI
        /// </summary>
        /// <param name="errorProviderType"></param>
        /// <returns></returns>
        public static IErrorProvider CreateLabVIEWErrorProvider(ErrorProviderType errorProviderType)
        {
            // Only the implementation path is passed on; the target type GUID list plays no part
            // in the provider that is created.
            return new LabVIEWErrorProvider(errorProviderType.ImplementationPath);
        }
    }

    /// <summary>
    /// The XML root is named ErrorProvider with an empty namespace, so files that use another root
    /// name or namespace will not deserialize into this type.
    /// </summary>
    [Serializable]
    [XmlRoot("ErrorProvider", Namespace = "", IsNullable = false)]
    public class ErrorProviderType
	{
        public VersionType Version { get; set; }

        private string implementationPathField;

        /// <summary>
        /// Each GUID in the list is serialized as its own TargetTypeGUID element inside the list
        /// element.
        /// </summary>
        [XmlArrayItem("TargetTypeGUID", IsNullable = false)]
        public List<string> TargetTypeGUIDList { get { return this.targetTypeGUIDList; } set { this.targetTypeGUIDList = value; } }

        private List<string> targetTypeGUIDList;

        public string ImplementationPath 
        { 
            get { return this.implementationPathField; }
            set { this.implementationPathField = value;}
        }
	}
}
