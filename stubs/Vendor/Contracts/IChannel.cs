// Stand-in for the vendor's definition-API channel interface (absent assembly).
namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>A channel seen through the definition API: its value table and scaled units.</summary>
    public interface IChannel
    {
        /// <summary>Names and values of the value table; false (empty arrays) when it has none.</summary>
        bool GetValueTable(out string[] names, out double[] values);

        /// <summary>Units after scaling.</summary>
        string ScaleUnits { get; }
    }
}
