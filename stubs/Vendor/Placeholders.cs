// Stand-in namespaces of the vendor's absent assemblies that the service layer imports without using
// any of their types: one internal placeholder each so the imports compile.
namespace NationalInstruments.VeriStand.DataTypes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VeriStand.InternalContracts
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VeriStand.Interop.Internal
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VeriStand.Confidence
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VeriStand.Communications
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VeriStand.AdvancedCalibration.Internal
{
    internal static class NamespacePlaceholder
    {
    }
}
