// Namespace imported by using directives in the form and ROI files; it declares no types.
namespace Lumetra_workspace.Diagnostics
{
}
