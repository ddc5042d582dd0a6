// Namespaces imported by using directives in the form, ROI and calibration files; they declare no types.
namespace Lumetra_workspace.Diagnostics
{
}

namespace Lumetra_workspace.Utilities
{
}
