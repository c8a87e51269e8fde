using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand
{
    /// <summary>
    /// The carrier class for communicating model parameter update data across the service interface of the Server.
    /// </summary>
    public class ModelParameterUpdateData
    {
        /// <summary>
        /// Nested class for defining the data format of the model parameters
        /// </summary>
        public class ParameterData
        {
            /// <summary>
            /// Parameter expression.
            /// </summary>
            public readonly string m_param_expression;
            /// <summary>
            /// Row dimensions.
            /// </summary>
            public readonly int m_row_dims;
            /// <summary>
            /// Column dimensions.
            /// </summary>
            public readonly int m_col_dims;
            /// <summary>
            /// Parameter value.
            /// </summary>
            public readonly double[] m_value;

            /// <summary>
            /// Creates a new ParameterData
            /// </summary>
            /// <param name="param_expression">Parameter expression</param>
            /// <param name="row_dims">Row dimensions</param>
            /// <param name="col_dims">Column dimensions</param>
            /// <param name="value">Parameter value</param>
            public ParameterData(string param_expression, int row_dims, int col_dims, double[] value)
            {
                // The array is stored by reference, not copied, so later changes to the caller's
                // array show through m_value; readonly fixes only the reference.
                m_param_expression = param_expression;
                m_row_dims = row_dims;
                m_col_dims = col_dims;
                m_value = value;
            }
        }

        /// <summary>
        /// Grows only through AddParameterData, in call order; duplicate and null entries are kept
        /// as given.
        /// </summary>
        private List<ParameterData> _parameters;
        private bool m_commit;

        internal ModelParameterUpdateData(bool commit)
        {
            _parameters = new List<ParameterData>();
            m_commit = commit;
        }

        internal void AddParameterData(ParameterData param)
        {
            _parameters.Add(param);
        }

        /// <summary>
        /// Gets the arrays of Parameter data and the model commit flag.
        /// </summary>
        /// <param name="parameters">Out Parameter - Array of parameters and their data.</param>
        /// <param name="commit_flag">Commit flag of the Parameters.</param>
        public void GetParameterPacketData(out ParameterData[] parameters, out bool commit_flag)
        {
            commit_flag = m_commit;
            // ToArray returns a new array on each call, so callers cannot change the stored list,
            // though the ParameterData objects are shared.
            parameters = _parameters.ToArray();
        }
    }
}
