using NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Class that handles a collection of errors provided via this class's <see cref="LoadErrorProviders"/>
    /// and <see cref="GetChannelNamesAndValuesFromErrors"/> methods.
    /// </summary>
    internal class ServerErrorProvidingServices : ServiceServer<Contracts.IErrorProvidingServices>, Contracts.IErrorProvidingServices, Contracts.IServiceStatusSubscription, IErrorProvidingServiceCallbacks
    {
        #region Private Static Variables

        private static readonly Internal.XMLSerializerUtils<ErrorProviderType> _serializer = new Internal.XMLSerializerUtils<ErrorProviderType>();

        private static readonly string _schemaFilePath = Internal.PathUtilities.Combine(Internal.DirectoryUtilities.ErrorProvidersDirectory, @"Error Providers.xsd");

        private static readonly string _mutationPath = Internal.PathUtilities.Combine(Internal.DirectoryUtilities.CommonApplicationData, "Error Providers Mutation");
        #endregion

        #region Private Fields

        // Maps each base node type GUID to the error provider that handles it.
        private Dictionary<string, IErrorProvider> _errorProviderList = new Dictionary<string, IErrorProvider>();

        #endregion

        #region Private Constructors
        private ServerErrorProvidingServices() { }
        #endregion

        #region Public Members

        #region Instance properties
        /// <summary>
        /// The one instance of this type
        /// </summary>
        public static ServerErrorProvidingServices TheInstance
        {
            get
            {
                return SingletonCreator.TheInstance;
            }
        }

        internal IReadOnlyDictionary<string, IErrorProvider> ErrorProviders
        {
            get
            {
                // This is a read-only view over the live dictionary, not a snapshot. Reading it
                // does not take the lock, so loads and stops show through it.
                return new ReadOnlyDictionary<string, IErrorProvider> (_errorProviderList);
            }
        }
        #endregion //Instance Properties

        #region Instance Methods

        /// <summary>
        /// Calls the translate method on a loaded ErrorProvider matching the provided type processing the set of errors provided after they have been sorted in subsets
        /// per sub-tree of the system definition. Subsequently processed errors are then combined in one set of Channel names and Values to return.
        /// </summary>
        /// <param name="electricalErrorJSONs">The set of Electrical Errors to process serialized as JSON strings</param>
        /// <param name="channelNames">Array of processed channels</param>
        /// <param name="channelValues">Array of resulting values of those processed channels</param>
        /// <returns>
        /// The result of sorting and translating the errors. An error is returned when the errors cannot be sorted,
        /// when no error provider handles a subset, or when an error provider fails to translate.
        /// </returns>
        public Error GetChannelNamesAndValuesFromErrors(string[] electricalErrorJSONs, out string[] channelNames, out double[] channelValues)
        {
            // The outputs start as empty arrays, so every early return leaves them non-null and
            // empty. Results from subsets that were already translated are dropped on error.
            channelNames = new string[0];
            channelValues = new double[0];
            string[] combinedChannelArray = new string[0];
            double[] combinedValueArray = new double[0];
            Error error;

            // Sorting and every Translate call run under the map lock, so a concurrent load or
            // stop cannot clear providers mid-call. Translations are therefore serialized.
            lock (_errorProviderList)
            {
                // A null electricalErrorJSONs makes Select throw ArgumentNullException.
                ElectricalError[] electricalErrors = electricalErrorJSONs.Select(item => new ElectricalError(item)).ToArray();

                // The superset is given the GUIDs that currently have a provider.
                ElectricalErrorSuperset eeSuperset = new ElectricalErrorSuperset(ServerSystemDefinitionLookup.TheInstance.Root, _errorProviderList.Keys);

                error = eeSuperset.SetElectricalErrors(electricalErrors);
                if (error.IsError) return error;

                //for each subset of these electrical errors call the appropriate translate method to retrieve the channels and values
                foreach (ElectricalErrorSubset subset in eeSuperset.ElectricalErrorSubsets)
                {
                    // A single subset with no registered provider fails the whole call with the
                    // configuration-data error code.
                    if (!_errorProviderList.ContainsKey(subset.BaseNodeTypeGUID)) return new Error((int)VeriStandServicesErrorCode.ModelError_inOutArgument_configurationData);

                    string[] channels;
                    double[] values;
                    error = _errorProviderList[subset.BaseNodeTypeGUID].Translate(subset.ElectricalErrors.ToArray(), subset.BaseNodePath, out channels, out values);
                    if (error.IsError) return error;

                    // Results are appended in subset order, so channel i pairs with value i only
                    // while each provider returns equal-length arrays.
                    combinedChannelArray = ConcatenateArrays(combinedChannelArray, channels);
                    combinedValueArray = ConcatenateArrays(combinedValueArray, values);
                }
            }

            channelNames = combinedChannelArray;
            channelValues = combinedValueArray;

            // This is reached only when every step succeeded. With no subsets it is the
            // SetElectricalErrors result.
            return error;
        }

        /// <summary>
        /// Loads the definitions of specified error providers into memory. Map of error providers is thread safe.
        /// </summary>
        /// <param name="directoriesToLoadFrom">
        /// Array of directories to load the error providers from, optional input.</param> 
        /// <param name="loadFromDefaultLocation">
        /// Determines whether to also load the error providers from the default error providers directory.</param>
        /// <param name="keepExistingErrorProviders">
        /// Determines whether to preserve previously loaded error providers before attempting to load the new ones.</param>

        /// <returns>Returns NationalInstruments.Veristand.Error:
        /// <para>NoError - Error Providers successfully registered</para>
        /// </returns>
        public Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation, bool keepExistingErrorProviders)
        {
            // Null is treated as no extra directories.
            if (directoriesToLoadFrom == null)
            {
                directoriesToLoadFrom = new string[0];
            }

            // The set drops repeated directory strings. Comparison is the default case-sensitive
            // one, so differently cased spellings are both scanned.
            var directoriesToLoadFromSet = new HashSet<string>(directoriesToLoadFrom);
            if (loadFromDefaultLocation)
            {
                directoriesToLoadFromSet.Add(Internal.DirectoryUtilities.ErrorProvidersDirectory);
            }

            // A set of files, so a file reached through overlapping directories (a parent and its
            // child, searched recursively) is loaded once.
            var errorProvidersFilePaths = new HashSet<string>();
            foreach (string path in directoriesToLoadFromSet)
            {
                // Missing directories are skipped silently, and the method still returns NoError.
                if (Directory.Exists(path))
                {
                    // The disk scan runs outside the lock, so it does not block translation.
                    foreach (string file in Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories))
                    {
                        errorProvidersFilePaths.Add(file);
                    }
                }
            }

            lock (_errorProviderList)
            {
                // Clearing and refilling happen under one lock, so
                // GetChannelNamesAndValuesFromErrors never sees the map half rebuilt.
                if (!keepExistingErrorProviders)
                    _errorProviderList.Clear();

                Internal.TransformFiles errorProvidersTransformFiles = new Internal.TransformFiles(_mutationPath);

                foreach (string errorProvidersFilePath in errorProvidersFilePaths)
                {
                    // A file that fails to deserialize is skipped without reporting an error.
                    if (_serializer.DeserializeFrom(errorProvidersFilePath, _schemaFilePath, "Version",
                        errorProvidersTransformFiles.Versions, errorProvidersTransformFiles.FilePaths,
                        out bool successfullyMutated, false, out ErrorProviderType dataType, out string deserializedFrom))
                    {
                        // The relative implementation path must be resolved against the XML file's
                        // folder before the factory uses it.
                        FixErrorProviderImplementationPath(dataType, errorProvidersFilePath);
                        IErrorProvider errorProvider = ErrorProviderFactory.CreateLabVIEWErrorProvider(dataType);
                        foreach (string baseGUID in dataType.TargetTypeGUIDList)
                        {
                            // The first provider registered for a GUID wins. With
                            // keepExistingErrorProviders, earlier providers take precedence. Among
                            // new files, which one wins depends on HashSet enumeration order,
                            // which is unspecified.
                            if (!_errorProviderList.ContainsKey(baseGUID))
                            {
                                _errorProviderList.Add(baseGUID, errorProvider);
                            }
                        }
                    }
                }
            }

            return Error.NoError;
        }

        /// <summary>
        /// Starts the error providing service.
        /// </summary>
        /// <returns>Error NoError or the error from registering the service.</returns>
        public Error StartService()
        {
            Error error = RegisterService("ErrorProvidingServer", Contracts.ServerServiceLocation.VeriStandServer);
            
            if (!error.IsError)
            {
                // On start, only the default directory is loaded, and it replaces any existing
                // providers.
                error = LoadErrorProviders(new string[]{}, true, false);
            }
         
            return error;
        }

        /// <summary>
        /// Stops the error providing service. Close all host services and flushes existing error provider state.
        /// </summary>
        /// <returns> Error NoError. </returns>
        public Error StopService()
        {
            // Providers are dropped before the host closes.
            lock(_errorProviderList)
            {
                _errorProviderList.Clear();
            }

            return UnRegisterService();
        }

        /// <summary>
        /// Raises the translate event so that the error provider converts the electrical errors into channels and values.
        /// </summary>
        public Error Translate(
            string errorProviderPath,
            ElectricalError[] electricalErrors,
            string channelsBasePath,
            out string[] channels,
            out double[] values)
        {
            Error error;
            if (ETranslate != null)
            {
                // Placeholders only; the delegate's out parameters overwrite them.
                channels = new string[0];
                values = new double[0];
                string[] electricalErrorJsons = electricalErrors.Select(item => item.ErrorJson).ToArray(); 
                
                error = ETranslate(errorProviderPath, electricalErrorJsons, channelsBasePath, out channels, out values);
            }
            else
            {
                // ErrorProvider has not handled the translate event.
                channels = null;
                values = null;
                // Unlike the handled branch, the outputs here are null, so callers must check the
                // error first.
                error = new Error((int)VeriStandServicesErrorCode.ErrorHandlingPluginFailure);
            }

            return error;
        }

        #endregion //Instance Methods

        #endregion //Public Members

        #region Events

        public event DTranslate ETranslate;
        #endregion //Events

        #region Private Methods
        /// <summary>
        /// Returns a new array holding a1 then a2. For example, lengths 2 and 3 give 5 elements,
        /// with a2 starting at index 2. Neither input may be null.
        /// </summary>
        private static T[] ConcatenateArrays<T>(T[] a1, T[] a2)
        {
            var outputArray = new T[a1.Length + a2.Length];
            Array.Copy(a1, outputArray, a1.Length);
            Array.Copy(a2, 0, outputArray, a1.Length, a2.Length);

            return outputArray;
        }
        #endregion //Private Methods

        #region Private Class SingletonCreator
        /// <summary>
        /// The explicit static constructor delays creating the instance until TheInstance is first
        /// read.
        /// </summary>
        private class SingletonCreator
        {
            static SingletonCreator() { }

            internal static readonly ServerErrorProvidingServices TheInstance = new ServerErrorProvidingServices();
        }
        #endregion //Private class SingletonCreator

        /// <summary>
        /// Mutates the deserialized object in place; rooted paths are left unchanged. For example,
        /// "impl\x.vi" with "C:\p\a.xml" becomes "C:\p\impl\x.vi". If GetDirectoryName returns
        /// null, the path stays relative.
        /// </summary>
        private static void FixErrorProviderImplementationPath(ErrorProviderType errorProviderType, string deserializedFrom)
        {
            // ImplementationPath element may contain relative path
            if (!Path.IsPathRooted(errorProviderType.ImplementationPath))
            {
                string dir = Path.GetDirectoryName(deserializedFrom);
                if (dir != null)
                {
                    errorProviderType.ImplementationPath = Path.Combine(dir, errorProviderType.ImplementationPath);
                }
            }
        }
    }
}
